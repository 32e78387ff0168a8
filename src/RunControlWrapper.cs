/*
 * Wraps one component object so the launcher can run its lifecycle calls the same way for the
 * managed run control interface, the COM-style one, or both. Each method prefers the managed
 * interface and returns its bool. Otherwise it calls the COM-style method, which returns nothing,
 * and reports true when no exception occurs. An object with neither interface succeeds at every
 * step. Each method traces the exceptions it catches and returns false; only AcquireServices
 * catches Exception itself, so the others let unlisted types reach the caller.
 */
using System;
using Interop = Lornevia.CommonAndInterfaces.Interop;
using Lornevia.CommonAndInterfaces.ManagedInterfaces;
using System.Runtime.InteropServices;

namespace Lornevia.ComponentManagement.ComponentManager
{
    /// <summary>
    /// Class to wrap a managed and unmanaged component run control
    /// </summary>
    internal class RunControlWrapper
    {
        /// <summary>
        /// Null when the object lacks the COM-style interface. It is used only when crc is null.
        /// </summary>
        private Interop.Object.IObjectRunControl orc;
        private IComponentRunControl crc;

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="o">Object from creation of component</param>
        internal RunControlWrapper(object o)
        {
            // Both casts run, so an object implementing both interfaces keeps both references.
            // Every method below calls only the managed one in that case.
            this.orc = o as Interop.Object.IObjectRunControl;
            this.crc = o as IComponentRunControl;
        }

        /// <summary>
        /// Acquire services.
        /// </summary>
        /// <param name="integrator">Service provider</param>
        /// <returns>True => OK</returns>
        public bool AcquireServices(IServiceProvider integrator)
        {
            try
            {
                // The integrator is passed unchanged to either interface. On the COM-style path,
                // success means only that no exception was thrown.
                if (crc != null)
                    return this.crc.AcquireServices(integrator);
                else if (orc != null)
                    this.orc.AcquireServices(integrator);
                return true;
            }
            catch (COMException ex)
            {
                System.Diagnostics.Trace.WriteLine(ex.Message);
                return false;
            }
            catch (NotImplementedException ex)
            {
                System.Diagnostics.Trace.WriteLine(ex.Message);
                return false;
            }
            catch (NullReferenceException ex)
            {
                System.Diagnostics.Trace.WriteLine(ex.Message);
                return false;
            }
            catch (InvalidCastException ex)
            {
                System.Diagnostics.Trace.WriteLine(ex.Message);
                return false;
            }
            catch (Exception ex)
            {
                // This final catch makes AcquireServices turn every exception into false. The more
                // specific catches above behave the same way and differ only in type.
                System.Diagnostics.Trace.WriteLine(ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Load configuration for a component.
        /// </summary>
        /// <param name="stg">Configuration to load from</param>
        /// <returns>True => OK</returns>
        public bool LoadConfiguration(IHierarchicalParameterStg stg)
        {
            try
            {
                // The managed interface receives the wrapper stg, while the COM-style interface
                // receives its raw storage object.
                if (crc != null)
                    return this.crc.LoadConfiguration(stg);
                else if (orc != null)
                    this.orc.LoadConfiguration(stg.RawSTG);
                return true;
            }
            catch (COMException ex)
            {
                System.Diagnostics.Trace.WriteLine(ex.Message);
                return false;
            }
            catch (System.IO.DirectoryNotFoundException ex)
            {
                // Missing directory and file errors are caught only in this method, and they count
                // as failure like the others.
                System.Diagnostics.Trace.WriteLine(ex.Message);
                return false;
            }
            catch (System.IO.FileNotFoundException ex)
            {
                System.Diagnostics.Trace.WriteLine(ex.Message);
                return false;
            }
            catch (NotImplementedException ex)
            {
                System.Diagnostics.Trace.WriteLine(ex.Message);
                return false;
            }
            catch (NullReferenceException ex)
            {
                System.Diagnostics.Trace.WriteLine(ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Release services.
        /// </summary>
        /// <returns>True => OK</returns>
        public bool ReleaseServices()
        {
            try
            {
                // ReleaseServices, Start and Stop share one pattern: the managed result comes
                // first, and a COM-style call counts as success unless it throws. Only COM,
                // not-implemented and null-reference exceptions are caught.
                if (crc != null)
                    return this.crc.ReleaseServices();
                else if (orc != null)
                    this.orc.ReleaseServices();
                return true;
            }
            catch (COMException ex)
            {
                System.Diagnostics.Trace.WriteLine(ex.Message);
                return false;
            }
            catch (NotImplementedException ex)
            {
                System.Diagnostics.Trace.WriteLine(ex.Message);
                return false;
            }
            catch (NullReferenceException ex)
            {
                System.Diagnostics.Trace.WriteLine(ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Start as component.
        /// </summary>
        /// <returns>True => OK</returns>
        public bool Start()
        {
            try
            {
                // A false from the managed Start is passed up unchanged, and the launcher records
                // it as a launch error.
                if (crc != null)
                    return this.crc.Start();
                else if (orc != null)
                    this.orc.Start();
                return true;
            }
            catch (COMException ex)
            {
                System.Diagnostics.Trace.WriteLine(ex.Message);
                return false;
            }
            catch (NotImplementedException ex)
            {
                System.Diagnostics.Trace.WriteLine(ex.Message);
                return false;
            }
            catch (NullReferenceException ex)
            {
                System.Diagnostics.Trace.WriteLine(ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Stop as component.
        /// </summary>
        /// <returns>True => OK</returns>
        public bool Stop()
        {
            try
            {
                // Exception types not listed here escape to the caller. In the launcher's Stop,
                // such an exception ends the loop, so the later components are not stopped.
                if (crc != null)
                    return this.crc.Stop();
                else if (orc != null)
                    this.orc.Stop();
                return true;
            }
            catch (COMException ex)
            {
                System.Diagnostics.Trace.WriteLine(ex.Message);
                return false;
            }
            catch (NotImplementedException ex)
            {
                System.Diagnostics.Trace.WriteLine(ex.Message);
                return false;
            }
            catch (NullReferenceException ex)
            {
                System.Diagnostics.Trace.WriteLine(ex.Message);
                return false;
            }
        }
    }
}
