/*
 * Holds one component's launch record, read from that component's named node in configuration
 * storage, and creates the component either as a COM object from a CLSID or as a managed type from
 * an assembly. It then forwards lifecycle calls (configuration, service acquisition, start, stop,
 * release) through RunControlWrapper, and forwards persistence calls to IPersistStateDN or
 * IPersistState. Each lifecycle call returns false until CreateInstance has produced an instance.
 * The calls are timed with ComponentManager's shared static timer, and failures are logged through
 * MessageLogger. It also answers interface queries by GUID for both COM and .NET instances.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;
using Lornevia.CommonAndInterfaces.Interop.ComponentManagement;
using Lornevia.CommonAndInterfaces.Interop.PersistState;
using Lornevia.CommonAndInterfaces.Interop.StatusMessageManagement;
using Lornevia.CommonAndInterfaces.ManagedInterfaces;
using Lornevia.CommonAndInterfaces.Utility.Logging;
using System.Runtime.Remoting;
using System.IO;
using Marshal = System.Runtime.InteropServices.Marshal;

namespace Lornevia.ComponentManagement.ComponentManager
{
    internal class SystemComponentInfo
    {
        #region Construction 

        /// <summary>
        /// When the named node is missing, every property keeps its default (StartOrder 0, strings
        /// null). A present node without StartOrder gets 10000. Type is split on ';' or ':' and
        /// used only when exactly two parts result: "Mod.dll;Ns.Cls" gives ModuleName "Mod.dll" and
        /// TypeName "Ns.Cls", while "C:\Mod.dll;Ns.Cls" splits into three parts and falls back to
        /// the Assembly and Class values.
        /// </summary>
        internal SystemComponentInfo(string name, IHierarchicalParameterStg stg) 
        {
            Name = name;
            if (stg.NavigateDown(Name))
            {
                StartOrder = stg.GetValue("StartOrder", 10000);
                CLSID = stg.GetValue("CLSID", "");
                string type = stg.GetValue("Type", "");
                if (!string.IsNullOrEmpty(type))
                {
                    string[] typeInfo = type.Split(new char[] { ';', ':' });
                    if (typeInfo.Length == 2)
                    {
                        ModuleName = typeInfo[0];
                        TypeName = typeInfo[1];
                    }
                }
                if (string.IsNullOrEmpty(ModuleName))
                {
                    ModuleName = stg.GetValue("Assembly", "");
                }
                if (string.IsNullOrEmpty(TypeName))
                {
                    TypeName = stg.GetValue("Class", "");
                }
                // Returning to the parent level lets the next component's constructor navigate
                // down from the same starting node.
                stg.NavigateUp();
            }
        }

        /// <summary>
        /// True when a CLSID is present, or when both module and type names are present.
        /// </summary>
        internal bool IsLaunchInfoValid
        {
            get
            {
                if(!string.IsNullOrEmpty(CLSID) )
                    return true;
                if(!string.IsNullOrEmpty(ModuleName) && !string.IsNullOrEmpty(TypeName))
                    return true;
                return false;
            }
        }

        internal string Name { get; set; }
        internal long StartOrder { get; set; }
        internal string CLSID { get; set; }
        internal object RunningInstance { get; set; }
        internal string ModuleName { get; set; }
        internal string TypeName { get; set; }

        private bool UnmanagedComponentInfoValid
        {
            get
            {
                return !(string.IsNullOrEmpty(CLSID));
            }
        }

        private bool ManagedComponentInfoValid
        {
            get
            {
                return !(string.IsNullOrEmpty(ModuleName) || string.IsNullOrEmpty(TypeName));
            }
        }

        private bool ComponentIsOk
        {
            get
            {
                return !(RunningInstance == null);
            }
        }
        #endregion

        #region Methods
        /// <summary>
        /// A CLSID takes precedence over assembly and type information when both exist. The timer
        /// starts here, and the elapsed time is logged only when an instance was created.
        /// </summary>
        internal object CreateInstance(string binFolder)
        {
            ComponentManager.StartTimer();
            if (UnmanagedComponentInfoValid)
            {
                CreateUnmanagedComponent();
            }
            else if (ManagedComponentInfoValid)
            {
                CreateManagedComponent(binFolder);
            }
            else
            {
                MessageLogger.LogMessage("Didn't find proper component launch information for " + Name, MessageType.Debug);
            }
            // Covers both a failed creation and missing launch information; callers then get null.
            if (!ComponentIsOk)
            {
                MessageLogger.LogMessage("Failed to create instance - " + Name, MessageType.Debug);
                return null;
            }

            ComponentInfoWrapper wrapper = new ComponentInfoWrapper(RunningInstance);
            wrapper.Name = Name;

            ComponentManager.LogElapsedTime("Startup timing info ==> \"CreateInstance\" took {0} ms for " + Name);
            return RunningInstance;
        }

        internal bool LoadConfiguration(IHierarchicalParameterStg stg)
        {
            if (!ComponentIsOk) return false;

            return ExecuteMethod("LoadConfiguration", delegate
            {
                RunControlWrapper runcontrol = new RunControlWrapper(RunningInstance);
                // The component receives a clone of its own subtree, selected by Name, not the
                // whole configuration.
                return runcontrol.LoadConfiguration(stg.Clone(Name));
            });
        }

        internal bool AcquireServices(System.IServiceProvider integrator)
        {
            if (!ComponentIsOk) return false;
            return ExecuteMethod("AcquireServices", delegate
            {
                RunControlWrapper runcontrol = new RunControlWrapper(RunningInstance);
                return runcontrol.AcquireServices(integrator);
            });
        }

        internal bool Start()
        {
            if (!ComponentIsOk) return false;
            return ExecuteMethod("Start", delegate()
            {
                RunControlWrapper runcontrol = new RunControlWrapper(RunningInstance);
                return runcontrol.Start();
            });
        }

        internal bool Stop()
        {
            if (!ComponentIsOk) return false;
            return ExecuteMethod("Stop", delegate()
            {
                RunControlWrapper runcontrol = new RunControlWrapper(RunningInstance);
                return runcontrol.Stop();
            });
        }

        internal bool ReleaseServices()
        {
            if (!ComponentIsOk) return false;
            return ExecuteMethod("ReleaseServices", delegate()
            {
                RunControlWrapper runcontrol = new RunControlWrapper(RunningInstance);
                return runcontrol.ReleaseServices();
            });
        }

        /// <summary>
        /// For COM objects the raw interface is queried and wrapped, and both raw pointers are
        /// released. For .NET objects the instance itself is returned when any implemented
        /// interface has a matching GUID. Any exception yields false with a null service.
        /// </summary>
        internal bool QueryInterface(ref Guid serviceId, out object service)
        {
            try
            {
                service = null;
                if (RunningInstance == null)
                    return false;

                Type instanceType = RunningInstance.GetType();
                if (instanceType.IsCOMObject)
                {
                    // GetIUnknownForObject adds a reference, which is why pUnknown is released on
                    // both the success and the failure branch.
                    IntPtr pUnknown = Marshal.GetIUnknownForObject(RunningInstance);
                    IntPtr ppv;
                    Marshal.QueryInterface(pUnknown, ref serviceId, out ppv);
                    if (ppv != IntPtr.Zero)
                    {
                        // The runtime wrapper holds its own reference to the COM object, so the
                        // pointer returned by the query is released right after wrapping.
                        service = Marshal.GetTypedObjectForIUnknown(ppv, typeof(object));
                        Marshal.Release(ppv);
                        Marshal.Release(pUnknown);
                        return true;
                    }
                    else
                    {
                        Marshal.Release(pUnknown);
                        return false;
                    }
                }
                else
                {
                    // .NET object get available .NET interfaces through reflection
                    Type[] serviceTypes = instanceType.GetInterfaces();
                    foreach (Type type in serviceTypes)
                    {
                        if (type.GUID == serviceId)
                        {
                            service = RunningInstance;
                            return true;
                        }
                    }
                    return false;
                }
            }
            catch (Exception)
            {
                service = null;
                return false;
            }
        }

        internal string ToString()
        {
            return "SystemComponentInfo" +
               " - Name:" + Name +
               " CLSID:" + CLSID +
               " StartOrder:" + StartOrder.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// IPersistStateDN is preferred, and a result code of 0 means success. For IPersistState,
        /// flag 2 becomes readOnly true and any other value false. An instance with neither
        /// interface counts as success. Timing is logged only after a call that did not throw.
        /// </summary>
        internal bool LoadState(object compState, int persistStateFlag, object clientsEnumerator)
        {
            string methodName = "LoadState";
            ComponentManager.StartTimer();

            IPersistStateDN persistStateDN = RunningInstance as IPersistStateDN;
            if (persistStateDN != null)
            {
                int res = 0;
                try
                {
                    persistStateDN.LoadState_r(compState, persistStateFlag, clientsEnumerator, out res);
                    ComponentManager.LogElapsedTime("Method timing info ==> \"" + methodName + "\" took {0} ms for " + Name);
                    if (res == 0) return true;
                }
                catch (Exception)
                {
                    return false;
                }
                return false;
            }
            IPersistState persistState = RunningInstance as IPersistState;
            if (persistState != null)
            {
                bool readOnly = persistStateFlag == 2;
                try
                {
                    persistState.LoadState(compState, readOnly, clientsEnumerator);
                    ComponentManager.LogElapsedTime("Method timing info ==> \"" + methodName + "\" took {0} ms for " + Name);
                    return true;
                }
                catch (Exception)
                {
                    return false;
                }
            }    
            return true;
        }

        /// <summary>
        /// Follows the same interface choice, result handling and flag mapping as LoadState,
        /// without timing.
        /// </summary>
        internal bool SaveState(object compState, int persistStateFlag, object clientsEnum)
        {
            IPersistStateDN persistStateDN = RunningInstance as IPersistStateDN;
            if (persistStateDN != null)
            {
                int res = 0;
                try
                {
                    persistStateDN.SaveState_r(compState, persistStateFlag, clientsEnum, out res);
                    if (res == 0) return true;
                }
                catch (Exception)
                {
                    return false;
                }
                return false;
            }
            IPersistState persistState = RunningInstance as IPersistState;
            if (persistState != null)
            {
                bool readOnly = persistStateFlag == 2;
                try
                {
                    persistState.SaveState(compState, readOnly, clientsEnum);
                    return true;
                }
                catch (Exception)
                {
                    return false;
                }
            }
            return true;
        }

        #endregion

        #region private
        delegate bool Execute();

        /// <summary>
        /// A relative module name is resolved against binFolder before loading. Failures are logged
        /// straight to MsgLog, not through the MessageLogger queue, and leave RunningInstance
        /// unchanged.
        /// </summary>
        private void CreateManagedComponent(string binFolder)
        {
            try
            {
                CheckModuleName(binFolder);
                ObjectHandle obj = Activator.CreateInstanceFrom(ModuleName, TypeName);
                RunningInstance = obj.Unwrap();
            }
            catch (FileNotFoundException e)
            {
                MsgLog.LogDebugMessage("Activator.CreateInstanceFrom failed : Module " + ModuleName + " not found => " + e.ToString());
            }
            catch (TypeLoadException e)
            {
                MsgLog.LogDebugMessage("Activator.CreateInstanceFrom : Type " + TypeName + " not found => " + e.ToString());
            }
            catch (Exception e)
            {
                MsgLog.LogDebugMessage("Activator.CreateInstanceFrom : " + e.ToString());
            }
        }

        private void CreateUnmanagedComponent()
        {
            // A malformed CLSID is treated like an empty one: logged, and no instance is created.
            Guid cid;
            if (!Guid.TryParse(CLSID, out cid) || cid == Guid.Empty)
            {
                MessageLogger.LogMessage("Failed to obtain guid from CLSID string - " + Name, MessageType.Debug);
                return;
            }

            Type type = Type.GetTypeFromCLSID(cid);
            if (type == null)
            {
                MessageLogger.LogMessage("Failed to obtain type from CLSID string - " + Name, MessageType.Debug);
                return;
            }

            // Only TypeLoadException and COMException are caught here; any other exception from
            // creation propagates to CreateInstance's caller.
            try
            {
                RunningInstance = Activator.CreateInstance(type);
            }
            catch (TypeLoadException ex)
            {
                MessageLogger.LogMessage("TypeLoadException - " + ex.Message, MessageType.Warning);
            }
            catch (COMException ce)
            {
                MessageLogger.LogMessage("COMException - " + ce.Message, MessageType.Warning);
            }
        }

        /// <summary>
        /// A rooted path is kept as it is, and an empty name stays empty. A relative name is
        /// prefixed with binFolder and "/": "C:\bin" with "A.dll" becomes "C:\bin/A.dll". Because
        /// the result is rooted when binFolder is, a repeated call does not prefix it again.
        /// </summary>
        private void CheckModuleName( string binFolder )
        {
            if (System.IO.Path.IsPathRooted(ModuleName))
                return;
            if (!string.IsNullOrEmpty( ModuleName ))
            {
                ModuleName = binFolder + "/" + ModuleName;
            }
        }

        /// <summary>
        /// The elapsed time is logged whether the delegate succeeds or fails, and a failure adds a
        /// debug message. An exception from the delegate propagates and skips both log entries.
        /// </summary>
        private bool ExecuteMethod(string methodName, Execute exec )
        {
            ComponentManager.StartTimer();
            bool res = exec();
            ComponentManager.LogElapsedTime("Method timing info ==> \"" + methodName + "\" took {0} ms for " + Name);
            if (!res)
            {
                MessageLogger.LogMessage(methodName + " failed for " +  Name, MessageType.Debug);
            }
            return res;
        }

        #endregion
    }
}
