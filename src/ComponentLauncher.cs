/*
 * Holds the launch list of components and drives them through their lifecycle phases. It also
 * exposes itself to components and COM clients through many component-management interfaces.
 * LoadComponentLaunchInformation reads each entry under the Components sub-storage into a list
 * sorted by StartOrder. CreateComponents, LoadConfiguration, AcquireServices and Start each walk
 * that list in order, and Stop reverses it in place before stopping each entry. A failing
 * component does not halt a phase; it only sets a sticky error flag read through LaunchFailed,
 * while service lookups, enumeration and state persistence resolve against the same list.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.InteropServices;
using Interop = Lornevia.CommonAndInterfaces.Interop;
using Lornevia.CommonAndInterfaces.ManagedInterfaces;

namespace Lornevia.ComponentManagement.ComponentManager
{
    /// <summary>
    /// Class for loading and starting all components, so called component manager.
    /// </summary>
    class ComponentLauncher :
        Interop.ComponentManagement.IComponentIntegrator,
        Interop.ComponentManagement.IComponentIntegrator2,
        Interop.ComponentManagement.IComponentManagerInfo2,
        Interop.ComponentManagement.IInstallationControl,
        Interop.ComponentManagement.IInstallationInfo2,
        Interop.ComponentManagement.IInstallationInfo,
        Interop.Object.IObjectInfo,
        IServiceProvider,
        IComponentManager,
        IComponentInfo,
        Interop.PersistState.IPersistStateDN,
        IContainerPointer,
        Interop.ComponentManagement.IComponentContainer
    {
        /// <summary>
        /// COM HRESULT handed to Marshal.ThrowExceptionForHR when a named component or a requested
        /// interface cannot be found.
        /// </summary>
        private const int E_NOINTERFACE = -2147467262;
        /// <summary>
        /// Filled only by LoadComponentLaunchInformation and kept sorted by StartOrder until Stop
        /// reverses it. Every phase, lookup and enumeration in this class iterates this list.
        /// </summary>
        private List<SystemComponentInfo> _components = new List<SystemComponentInfo>();
        private ComponentManager _manager;
        /// <summary>
        /// Set by any failed phase step and never cleared in this class. One failure in any phase
        /// leaves LaunchFailed true for the rest of the launcher's life.
        /// </summary>
        private bool _launchError;
        //Implement IComponentInfo
        private string _name = "ComponentManager";
        /// <summary>
        /// Together with _name and _description, this backs both the COM object info interface and
        /// the managed component info interface. A value set through one interface is read back
        /// through the other.
        /// </summary>
        private int _id;
        private string _description = "Manages components";
        private object _containerPointer;

        /// <summary>
        /// Constructor.
        /// </summary>
        internal ComponentLauncher(ComponentManager mgr)
        {
            _manager = mgr;
        }

        /// <summary>
        /// Create instance of all components.
        /// </summary>
        internal bool CreateComponents(string binFolder)
        {
            try
            {
                // A null result from CreateInstance marks the launch as failed, but the loop goes
                // on so the other components are still created. Only an exception escaping a
                // component stops the loop early and makes the method return false.
                _components.ForEach((sci) =>
                    {
                        if (sci.CreateInstance(binFolder) == null)
                        {
                            //Don't let launch prevent other components from being created there is log info in CreateInstance
                            _launchError = true;
                        }
                    });
                return true;
            }
            catch (Exception ex)
            {
                MessageLogger.LogMessage(ex.ToString(), MessageType.Debug);
                _launchError = true;
                return false;
            }
        }

        /// <summary>
        /// Load configuration for all components.
        /// </summary>
        internal bool LoadConfiguration(IHierarchicalParameterStg stg)
        {
            try
            {
                // Every component reads its settings from the same storage stg. A false return
                // flags the launch error without skipping the remaining components.
                _components.ForEach((sci) =>
                    {
                        if (!sci.LoadConfiguration(stg))
                        {
                            _launchError = true;
                        }
                    });
                return true;
            }
            catch (Exception ex)
            {
                MessageLogger.LogMessage(ex.ToString(), MessageType.Debug);
                _launchError = true;
                return false;
            }
        }

        /// <summary>
        /// Initialize all components.
        /// </summary>
        internal bool AcquireServices()
        {
            try
            {
                _components.ForEach((sci) =>
                    {
                        // The launcher passes itself as the service provider. A component's
                        // lookups therefore go through GetService below and resolve against the
                        // running instances held in the list.
                        if (!sci.AcquireServices(this))
                        {//Don't let launch prevent other components from being created there is log info in AcquireServices
                            _launchError = true;
                        }
                    });
                return true;
            }
            catch (Exception ex)
            {
                MessageLogger.LogMessage(ex.ToString(), MessageType.Debug);
                _launchError = true;
                return false;
            }
        }

        /// <summary>
        /// Start control of all components.
        /// </summary>
        internal void Start()
        {
            // Unlike the other phases, Start returns nothing, so its failures show only through
            // LaunchFailed.
            try
            {
                _components.ForEach((sci) =>
                    {
                        if (!sci.Start())
                        {
                            _launchError = true;
                        }
                    });
            }
            catch (Exception ex)
            {
                MessageLogger.LogMessage(ex.ToString(), MessageType.Debug);
                _launchError = true;
            }
        }

        /// <summary>
        /// Load component launch information from XML file.
        /// </summary>
        internal bool LoadComponentLaunchInformation(IHierarchicalParameterStg stg)
        {
            // Without a Components sub-storage, nothing is added and the method still returns
            // true, so the launch proceeds with whatever the list already holds.
            if (stg.NavigateDown("Components"))
            {
                foreach (string componentName in stg.GetSubStgs())
                {
                    // Skips empty names and the Launch groups entry, which sits beside the
                    // component entries but is not loaded as a component.
                    if (ComponentNameOK(componentName))
                    {
                        // Each entry is built from its name and the storage positioned at
                        // Components. Entries whose launch information is invalid are logged and
                        // left out of the list.
                        SystemComponentInfo sci = new SystemComponentInfo(componentName, stg);
                        if (sci.IsLaunchInfoValid)
                        {
                            _components.Add(sci);
                        }
                        else
                        {
                            MessageLogger.LogMessage("Component launch information is not valid: " + sci.ToString(),
                                MessageType.Debug);
                        }
                    }
                }
                // Restores the storage position for the caller. This runs only when NavigateDown
                // succeeded, so it pairs with that call.
                stg.NavigateUp();
                // Sorts by ascending StartOrder; for example, StartOrder values 30, 10, 20 give
                // the order 10, 20, 30. List.Sort is not stable, so entries with equal StartOrder
                // may not keep their configuration order.
                _components.Sort(delegate(SystemComponentInfo x, SystemComponentInfo y)
                {
                    long left = x.StartOrder;
                    long right = y.StartOrder;
                    if (left == right)
                    {
                        return 0;
                    }
                    else if (left <= right)
                    {
                        // Equality was handled above, so reaching here means left is strictly
                        // smaller than right.
                        return -1;
                    }
                    else
                    {
                        return 1;
                    }
                });
            }
            return true;
        }

        /// <summary>
        /// Get value for Launchfailed.
        /// </summary>
        internal bool LaunchFailed
        {
            get { return _launchError; }
        }

        /// <summary>
        /// Stop all components.
        /// </summary>
        internal bool Stop()
        {
            bool result;
            // Reverse reorders _components itself, not a copy. After Stop, later iterations such
            // as ReleaseServices, EnumComponents or GetService run from the highest StartOrder to
            // the lowest.
            try
            {
                // Stop components in reverse order	
                _components.Reverse();
                // Return values of sci.Stop are ignored. Only an exception ends the loop and makes
                // Stop return false, and the components after the failing one are then left
                // unstopped.
                foreach (SystemComponentInfo sci in _components)
                {
                    sci.Stop();
                }
                result = true;
            }
            catch (Exception)
            {
                result = false;
            }
            return result;
        }

        /// <summary>
        /// Release all components.
        /// </summary>
        internal bool ReleaseServices()
        {
            bool result;
            try
            {
                // Walks the list in its current order, which is reversed StartOrder once Stop has
                // run. As in Stop, per-component results are ignored and only an exception yields
                // false.
                foreach (SystemComponentInfo sci in _components)
                {
                    sci.ReleaseServices();
                }
                result = true;
            }
            catch (Exception)
            {
                result = false;
            }
            return result;
        }

        #region IComponentIntegrator2 Members

        /// <summary>
        /// Delegates to the IComponentIntegrator implementation, so both interfaces hand out the
        /// same kind of enumeration.
        /// </summary>
        void Interop.ComponentManagement.IComponentIntegrator2.EnumComponents(out Interop.ComponentManagement.IEnumUnknown ppIEnumUnk)
        {
            ((Interop.ComponentManagement.IComponentIntegrator)this).EnumComponents(out ppIEnumUnk);
        }

        /// <summary>
        /// Get config storage with parameters for a specified component.
        /// </summary>
        void Interop.ComponentManagement.IComponentIntegrator2.GetGlobalConfiguration(out object ppIUnk)
        {
            // Hands out the raw storage object behind the manager's global parameter storage, not
            // the managed wrapper.
            ppIUnk = _manager.GlobalParameterStorage.RawSTG;
        }

        void Interop.ComponentManagement.IComponentIntegrator2.QueryComponentService(string pbstrComponentName, ref Guid riid, out object ppIUnkService)
        {
            ((Interop.ComponentManagement.IComponentIntegrator)this).QueryComponentService(pbstrComponentName, ref riid, out ppIUnkService);
        }

        void Interop.ComponentManagement.IComponentIntegrator2.QueryGlobalService(ref Guid riid, out object ppIUnkService)
        {
            bool OK = QueryService(ref riid, out ppIUnkService);
            // Unlike IComponentIntegrator.QueryGlobalService, a miss here throws a COMException
            // with the fixed HRESULT below. It does not go through Marshal.ThrowExceptionForHR
            // with E_NOINTERFACE.
            if (!OK)
            {
                throw new COMException("Interface not found", unchecked((int)0x80004005));
            }
        }

        #endregion

        #region IComponentIntegrator Members

        /// <summary>
        /// Get enumerator with running components.
        /// </summary>
        void Interop.ComponentManagement.IComponentIntegrator.EnumComponents(out Interop.ComponentManagement.IEnumUnknown ppIEnumUnk)
        {
            // Holds one entry per listed component in list order. A component with no running
            // instance contributes a null entry.
            List<object> listOfRunningObjects = new List<object>();
            foreach (SystemComponentInfo sci in _components)
            {
                listOfRunningObjects.Add(sci.RunningInstance);
            }
            ppIEnumUnk = new IEnumUnknownImpl(listOfRunningObjects.GetEnumerator());
        }

        /// <summary>
        /// Get service interface from a specified component.
        /// </summary>
        void Interop.ComponentManagement.IComponentIntegrator.QueryComponentService(string pbstrComponentName, ref Guid riid, out object ppIUnkService)
        {
            // Takes the first component whose Name equals the argument. String == compares
            // ordinally and case-sensitively.
            SystemComponentInfo component = _components.Find(delegate(SystemComponentInfo comp)
                {
                    return comp.Name == pbstrComponentName;
                });
            if (component == null)
            {
                // ThrowExceptionForHR throws for this failing HRESULT, so QueryInterface below is
                // never called on a null component. The -1 pointer makes it ignore any current COM
                // error info.
                Marshal.ThrowExceptionForHR(E_NOINTERFACE, new IntPtr(-1));
            }
            bool OK = component.QueryInterface(ref riid, out ppIUnkService);
            if (!OK)
            {
                Marshal.ThrowExceptionForHR(E_NOINTERFACE, new IntPtr(-1));
            }
        }

        /// <summary>
        /// Get service interface that is supported by any component.
        /// </summary>
        void Interop.ComponentManagement.IComponentIntegrator.QueryGlobalService(ref Guid riid, out object ppIUnkService)
        {
            // A miss becomes a COM E_NOINTERFACE error for the caller; ppIUnkService has already
            // been set to null by QueryService.
            bool OK = QueryService(ref riid, out ppIUnkService);
            if (!OK)
            {
                Marshal.ThrowExceptionForHR(E_NOINTERFACE, new IntPtr(-1));
            }
        }

        #endregion

        #region IInstallationInfo2 Members

        string Interop.ComponentManagement.IInstallationInfo2.ConfigStoragePath
        {
            // Both IInstallationInfo2 paths forward to the IInstallationInfo implementation, which
            // reads the manager, so the two interfaces always report the same paths.
            get { return ((Interop.ComponentManagement.IInstallationInfo)this).ConfigStoragePath; }
        }

        string Interop.ComponentManagement.IInstallationInfo2.InstallationRootCatalog
        {
            get { return ((Interop.ComponentManagement.IInstallationInfo)this).InstallationRootCatalog; }
        }

        string Interop.ComponentManagement.IInstallationInfo2.ApplicationDataRootCatalog
        {
            get { return _manager.ApplicationDataRootCatalog; }
        }
        #endregion

        #region IInstallationInfo Members

        string Interop.ComponentManagement.IInstallationInfo.ConfigStoragePath
        {
            get { return _manager.ConfigStoragePath; }
        }

        string Interop.ComponentManagement.IInstallationInfo.InstallationRootCatalog
        {
            get { return _manager.InstallationRootCatalog; }
        }

        #endregion

        #region IComponentManagerInfo2 Members

        bool Interop.ComponentManagement.IComponentManagerInfo2.ApplicationStartState
        {
            get { throw new NotImplementedException(); }
        }

        double Interop.ComponentManagement.IComponentManagerInfo2.ApplicationStartTime
        {
            get { throw new NotImplementedException(); }
        }

        #endregion

        #region IInstallationControl Members

        void Interop.ComponentManagement.IInstallationControl.ButtonPushed(string bstrButton)
        {
            throw new NotImplementedException();
        }

        string Interop.ComponentManagement.IInstallationControl.GetEnvVal(string bstrEnvName)
        {
            // Returns null when the variable is not defined in the process environment.
            return Environment.GetEnvironmentVariable(bstrEnvName);
        }

        void Interop.ComponentManagement.IInstallationControl.SetEnvVal(string bstrEnvName, object vEnvVal)
        {
            // The value is stored as its ToString text in the process environment. A null vEnvVal
            // throws NullReferenceException before anything is set.
            Environment.SetEnvironmentVariable(bstrEnvName, vEnvVal.ToString());
        }

        #endregion

        #region IObjectInfo Members

        string Interop.Object.IObjectInfo.CLSID
        {
            get { throw new NotImplementedException(); }
        }

        string Interop.Object.IObjectInfo.Description
        {
            get { return _description; }
            set { _description = value; }
        }

        void Interop.Object.IObjectInfo.EnumSubObjects(out object ppIUnkEnum)
        {
            // Unlike EnumComponents, this skips components with no running instance. It hands back
            // the ArrayList itself rather than an enumerator object.
            ArrayList tmpArray = new ArrayList();
            foreach (SystemComponentInfo sci in _components)
            {
                if (sci.RunningInstance != null)
                {
                    tmpArray.Add(sci.RunningInstance);
                }
            }
            ppIUnkEnum = tmpArray;
        }

        int Interop.Object.IObjectInfo.ID
        {
            get { return _id; }
            set { _id = value; }
        }

        object Interop.Object.IObjectInfo.MetaObject
        {
            get { throw new NotImplementedException(); }
        }

        string Interop.Object.IObjectInfo.Name
        {
            get { return _name; }
            set { _name = value; }
        }

        object Interop.Object.IObjectInfo.Owner
        {
            get { throw new NotImplementedException(); }
        }

        int Interop.Object.IObjectInfo.SubObjectsCount
        {
            // Counts list entries, whether or not they have a running instance.
            get { return _components.Count; }
        }

        #endregion

        #region IServiceProvider Members

        public object GetService(Type serviceType)
        {
            foreach (SystemComponentInfo sci in _components)
            {
                // IsInstanceOfType returns false for a null instance, so components without a
                // running instance are passed over. The first match in current list order wins.
                if (serviceType.IsInstanceOfType(sci.RunningInstance))
                {
                    return sci.RunningInstance;
                }
            }
            return null;
        }

        #endregion

        #region IComponentManager Members

        object IComponentManager.Components
        {
            // Returns the list built by IComponentInfo.Children, typed as object.
            get { return ((IComponentInfo)this).Children; }
        }

        IHierarchicalParameterStg IComponentManager.GlobalParameterStorage
        {
            get { return _manager.GlobalParameterStorage; }
        }

        #endregion

        #region IComponentInfo Members

        string IComponentInfo.Name
        {
            get { return _name; }
            set { _name = value; }
        }

        int IComponentInfo.Id
        {
            get { return _id; }
            set { _id = value; }
        }

        string IComponentInfo.Description
        {
            get { return _description; }
            set { _description = value; }
        }

        IEnumerable IComponentInfo.Children
        {
            get
            {
                // A fresh list is built on each read, so callers cannot change _components through
                // it. Null entries stand for components without a running instance.
                List<object> retList = new List<object>();
                foreach (SystemComponentInfo sci in _components)
                {
                    retList.Add(sci.RunningInstance);
                }
                return retList;
            }
        }

        object IComponentInfo.GetChildByName(string child)
        {
            // Matches the name case-sensitively and returns the first match's running instance,
            // which may itself be null. An unknown name also yields null.
            foreach (SystemComponentInfo sci in _components)
            {
                if (sci.Name == child)
                {
                    return sci.RunningInstance;
                }
            }
            return null;
        }

        #endregion

        /// <summary>
        /// Placeholder for loading launch configuration
        /// </summary>
        /// <returns>True</returns>
        internal static bool LoadGroupLaunchInformation()
        {
            return true;
        }

        /// <summary>
        /// Check if component name is a "namme" or a "launch group"
        /// </summary>
        /// <param name="componentName">Component name</param>
        /// <returns>True => Just a name, False => A launch group</returns>
        private static bool ComponentNameOK(string componentName)
        {
            // For example, an empty name and "Launch groups" return false. Any other name returns
            // true, including "launch groups" in a different case.
            return (!string.IsNullOrEmpty(componentName) && componentName != "Launch groups");
        }

        /// <summary>
        /// Ask all components for a specifik interface, return the first one found.
        /// </summary>
        private bool QueryService(ref Guid riid, out object ppIUnkService)
        {
            // Asks components in current list order and stops at the first whose QueryInterface
            // succeeds. When several components offer the interface, the earliest one in the list
            // wins.
            foreach (SystemComponentInfo sci in _components)
            {
                if (sci.QueryInterface(ref riid, out ppIUnkService))
                {
                    return true;
                }
            }
            // The out parameter must be assigned on every path; null marks the miss for the
            // callers above.
            ppIUnkService = null;
            return false;
        }

        #region IPersistStateDN Members

        void Interop.PersistState.IPersistStateDN.LoadState_r(object pUnkStateContext, int persistStateFlag, object pIUnkClientsEnum, out int result)
        {
            // result stays 0 even when individual components fail. Only a context lacking the
            // structured storage interface sets it to -1.
            result = 0;
            try
            {
                Interop.StructuredParameterStorage.IStructuredParameterStorageDN stgDN =
                    pUnkStateContext as Interop.StructuredParameterStorage.IStructuredParameterStorageDN;
                if (stgDN == null)
                {
                    result = -1;
                    return;
                }
                // Each component loads from a key named after its Name under the given storage. A
                // false return or an exception for one component is logged, and the next component
                // is still processed.
                _components.ForEach((sci) =>
                    {
                        try
                        {
                            object stg;
                            stgDN.OpenKey_r(sci.Name, out stg);
                            if (!sci.LoadState(stg, persistStateFlag, pIUnkClientsEnum))
                            {
                                MessageLogger.LogMessage("Failed to load state for " + sci.Name, MessageType.Debug);
                            }
                        }
                        catch (Exception ex)
                        {
                            MessageLogger.LogMessage(ex.ToString(), MessageType.Debug);
                        }
                    });
            }
            catch (Exception)
            {
                // Catches only what escapes the per-component handler; it logs and leaves result
                // at 0.
                MessageLogger.LogMessage("LoadState - Invalid input pointer - pUnkStateContext", MessageType.Debug);
            }
        }

        void Interop.PersistState.IPersistStateDN.SaveState_r(object pUnkStateContext, int persistStateFlag, object pIUnkClientsEnum, out int result)
        {
            // Mirrors LoadState_r with SaveState, using the same per-component key and the same
            // result rules.
            result = 0;
            try
            {
                Interop.StructuredParameterStorage.IStructuredParameterStorageDN stgDN =
                    pUnkStateContext as Interop.StructuredParameterStorage.IStructuredParameterStorageDN;
                if (stgDN == null)
                {
                    result = -1;
                    return;
                }
                _components.ForEach((sci) =>
                    {
                        try
                        {
                            object stg;
                            stgDN.OpenKey_r(sci.Name, out stg);
                            if (!sci.SaveState(stg, persistStateFlag, pIUnkClientsEnum))
                            {
                                MessageLogger.LogMessage("Failed to save state for " + sci.Name, MessageType.Debug);
                            }
                        }
                        catch (Exception ex)
                        {
                            MessageLogger.LogMessage(ex.ToString(), MessageType.Debug);
                        }
                    });
            }
            catch (Exception)
            {
                MessageLogger.LogMessage("SaveState - Invalid input pointer - pUnkStateContext", MessageType.Debug);
            }
        }
        #endregion

        #region IComponentContainer Members

        void Interop.ComponentManagement.IComponentContainer.Add(object pIUnkLaunchDescription)
        {
            throw new NotImplementedException();
        }

        void Interop.ComponentManagement.IComponentContainer.EnumLaunchDescriptions(out object ppIUnkEnum)
        {
            throw new NotImplementedException();
        }

        void Interop.ComponentManagement.IComponentContainer.LaunchComponents(object pIUnkConfigurationContext)
        {
            throw new NotImplementedException();
        }

        void Interop.ComponentManagement.IComponentContainer.Remove(string bstrComponentName)
        {
            throw new NotImplementedException();
        }

        void Interop.ComponentManagement.IComponentContainer.SaveConfiguration(object pIUnkConfigurationContext)
        {
            throw new NotImplementedException();
        }

        void Interop.ComponentManagement.IComponentContainer.SetConfigurationContext(object pIUnkContext)
        {
            throw new NotImplementedException();
        }

        void Interop.ComponentManagement.IComponentContainer.ShutdownComponents()
        {
            // Shutdown is handed to the manager rather than carried out on the list here.
            _manager.ShutdownComponents();
        }

        public object ContainerPointer
        {
            get { return _containerPointer; }
            set { _containerPointer = value; }
        }

        void Interop.ComponentManagement.IComponentContainer.UpdateLaunchDescription(string bstrCurrentName, object pIUnkLaunchDescription)
        {
            throw new NotImplementedException();
        }

        #endregion
    }
}
