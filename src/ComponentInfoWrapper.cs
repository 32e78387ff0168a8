/*
 * Wraps one object created for a component so callers can read and set its name, whatever
 * interfaces the object exposes. The object may expose the COM-style object info interface, the
 * managed component info interface, both or neither. The constructor tries both with as-casts and
 * keeps each one that succeeds. The instance members then read through the COM-style interface
 * when it is present, and write the name through every interface found. A wrapper holding neither
 * interface counts as empty: it returns null from Value and Name and ignores name writes.
 */
using System;
using System.Collections.Generic;
using Interop = Lornevia.CommonAndInterfaces.Interop;
using Lornevia.CommonAndInterfaces.ManagedInterfaces;
using System.Runtime.InteropServices;
using System.Diagnostics;

namespace Lornevia.ComponentManagement.ComponentManager
{
    /// <summary>
    /// Class to wrap a managed and unmanaged Component Info
    /// </summary>
    internal class ComponentInfoWrapper
    {
        /// <summary>
        /// Null when the wrapped object lacks the COM-style interface; only the constructor sets
        /// it, like ci.
        /// </summary>
        private Interop.Object.IObjectInfo oi;
        private IComponentInfo ci;

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="o">Object from creation of component</param>
        internal ComponentInfoWrapper(object o)
        {
            // The two casts run independently, so an object implementing both interfaces fills
            // both fields. A null argument leaves both fields null.
            this.oi = o as Interop.Object.IObjectInfo;
            this.ci = o as IComponentInfo;
        }

        /// <summary>
        /// Is lists of component infos null or empty
        /// </summary>
        public static bool IsNullOrEmpty(ComponentInfoWrapper ciw)
        {
            // A null wrapper, or one with neither interface, counts as empty.
            if (ciw == null || (ciw.ci == null && ciw.oi == null))
                return true;
            return false;
        }

        /// <summary>
        /// Get underlying component object
        /// </summary>
        public object Value
        {
            // When both interfaces are present, the COM-style reference is returned. Both fields
            // come from reference casts of the same argument, so they refer to the same object
            // anyway.
            get { if (oi != null) return this.oi; else if (ci != null) return this.ci; else return null; }
        }

        /// <summary>
        /// Get/Set description
        /// </summary>
        public static string Description
        {
            get { throw new NotImplementedException(); }
            set { throw new NotImplementedException(); }
        }

        /// <summary>
        /// Get/Set Name
        /// </summary>
        public string Name
        {
            get
            {
                if (oi != null)
                {
                    try
                    {
                        return this.oi.Name;
                    }
                    catch (COMException ex)
                    {
                        Trace.WriteLine(ex.Message);
                        return null;
                    }
                }
                else if (ci != null)
                {
                    // Reached only when the COM-style interface is missing. Exceptions from the
                    // managed getter are not caught here and go to the caller.
                    return this.ci.Name;
                }
                return null;
            }
            set
            {
                if (oi != null)
                {
                    try
                    {
                        this.oi.Name = value;
                    }
                    catch (COMException ex)
                    {
                        Trace.WriteLine(ex.Message);
                    }
                }
                // This is not an else branch, so an object with both interfaces gets the new name
                // through each. A COMException from the first write is traced, and the managed
                // write below still runs.
                if (ci != null)
                {
                    this.ci.Name = value;
                }
            }
        }

        /// <summary>
        /// Get/Set ID
        /// </summary>
        public static int Id
        {
            get { throw new NotImplementedException(); }
            set { throw new NotImplementedException(); }
        }

        /// <summary>
        /// Get children
        /// </summary>
        public static System.Collections.IEnumerable Children
        {
            get { throw new NotImplementedException(); }
        }

        /// <summary>
        /// Get child with the specified name
        /// </summary>
        /// <param name="child">Child name</param>
        /// <returns>Child</returns>
        public static object GetChildByName(string child)
        {
            return null;
        }

        #region IObjectInfo Members

        public static string CLSID
        {
            get { throw new Exception("The method or operation is not implemented."); }
        }

        public static void EnumSubObjects(out object ppIUnkEnum)
        {
            throw new NotImplementedException();
        }

        public static int ID
        {
            get
            {
                throw new NotImplementedException();
            }
            set
            {
                throw new NotImplementedException();
            }
        }

        public static object MetaObject
        {
            get { throw new NotImplementedException(); }
        }

        public static object Owner
        {
            get { throw new NotImplementedException(); }
        }

        public static int SubObjectsCount
        {
            get { throw new NotImplementedException(); }
        }

        #endregion
    }
}
