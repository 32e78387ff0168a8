/*
 * Loads component launch settings from configuration storage, drives a ComponentLauncher through
 * creating, configuring, wiring and starting components, and later stops them and releases their
 * services. Setting ConfigurationParameterStorage triggers the loading, and LaunchComponents then
 * uses the stored configuration, so that property must be set first. Both storage setters copy the
 * SystemInfo values from configuration into global storage, so whichever of them is set second
 * does the copy. Timing output goes through a single static Timer shared with the component
 * wrappers. MessageLogger queues messages until LaunchComponents has initialized MsgLog, then
 * flushes them in order.
 */
using System;
using Lornevia.CommonAndInterfaces.Interop.StatusMessageManagement;
using Lornevia.CommonAndInterfaces.ManagedInterfaces;
using Lornevia.CommonAndInterfaces.Utility;
using Lornevia.CommonAndInterfaces.Utility.Logging;
using System.Collections;
using System.Runtime.InteropServices;
using System.Reflection;
using System.IO;
using System.Diagnostics;
using Lornevia.CommonAndInterfaces.Interop.ComponentManagement;
using System.Globalization;
using System.Windows.Forms;
using System.Collections.Generic;

namespace Lornevia.ComponentManagement.ComponentManager
{
    /// <summary>
    /// MessageLogger.Log forwards only Debug, Information, Warning and Error; SystemAlarm and
    /// OperationalAlarm reach its default branch and are dropped.
    /// </summary>
    enum MessageType
    {
        // add new message types as bit(5) format
        Debug = 0x01,
        Error = 0x02,
        SystemAlarm = 0x04,
        OperationalAlarm = 0x08,
        Warning = 0x10,
        Information = 0x20,
    }   
    /// <summary>
    /// Main component of the DotNetComponentManager which create and run components.
    /// </summary>
    [ComVisible(true),
    Guid("1ACEA58E-9788-4DEF-8A26-C8897EF73AE1")]
    // The interface IComponentLauncher and IProgressLog are only used by other managed services
    public class ComponentManager : IComponentLauncher ,IServiceProvider, IContainerPointer
    {
        /// <summary>
        /// Assigned only through InitializeConfigurationContext; LaunchComponents hands it to the
        /// launcher and the SystemInfo copy reads from it.
        /// </summary>
        private IHierarchicalParameterStg componentConfigStorage;
        private DateTime timeApplicationStart;
        private IHierarchicalParameterStg globalApplicationStorage;
        private string installationRootCatalog;
        private string applicationDataRootCatalog;
        private string configStoragePath;
        /// <summary>
        /// Created in the constructor with this manager as owner; service lookups, component
        /// queries and the container pointer are all forwarded to it.
        /// </summary>
        private ComponentLauncher launcher;

        /// <summary>
        /// Construct a new instance of ComponentManager.
        /// </summary>
        public ComponentManager()
        {
            timeApplicationStart = DateTime.Now;
            launcher = new ComponentLauncher( this );
        }

        /// <summary>
        /// Backed by the static displayTimingInformation, which starts as true and is replaced by
        /// the DisplayTimingInformation value when a Components node exists in the configuration.
        /// </summary>
        public static bool DisplayTimingInfo 
        { 
            get { return displayTimingInformation; }
            set { displayTimingInformation = value; }
        }
        public DateTime TimeApplicationStart { get { return timeApplicationStart; } }

        private void ShowRegistry2XmlForm()
        {
            Reg2XmlForm form = new Reg2XmlForm();
            form.ShowDialog();
        }
        #region IComponentLauncher Members


        public IHierarchicalParameterStg GlobalParameterStorage
        {
            get
            {
                /*
                   the global parameter structure should contain
                     InstallationRootCatalog     -> eg. c:\DevelopmentStuff\DotNetComponentManager\$(ConfigurationName)\
                     ConfigStoragePath           -> eg. registry:S7kReBinary|ComponentManager|ConfigurationStg;xmlfile:c:\Lornevia\bin\ConfigurationStg.xml
                  */
                return globalApplicationStorage;
            }
            // InstallationRootCatalog is written even when it is null, but ConfigStoragePath is
            // written only once configuration storage has supplied a non-empty path; the copy then
            // returns early if configuration storage is not set yet.
            set
            {
                globalApplicationStorage = value;
                globalApplicationStorage.SetValue( "InstallationRootCatalog", InstallationRootCatalog );
                if (!string.IsNullOrEmpty( ConfigStoragePath ))
                {
                    globalApplicationStorage.SetValue( "ConfigStoragePath", ConfigStoragePath);
                }
                CopySystemInfoFromConfigToGlobalStg();
            }
        }

        public IHierarchicalParameterStg ConfigurationParameterStorage
        {
            get { return componentConfigStorage; }
            set
            {
                // Assigning this property runs the whole initialization: settings, group and
                // component launch information, and the SystemInfo copy.
                InitializeConfigurationContext( value );
            }
        }

        /// <summary>
        /// The launcher steps run in a fixed order: create, load configuration, acquire services,
        /// start. Each step relies on the previous one, so services are acquired only after every
        /// component has its configuration. Returns true when the launcher reports no failure.
        /// </summary>
        public bool LaunchComponents(string binFolder)
        {
            Timer timer = new Timer();
            launcher.CreateComponents(binFolder);
            launcher.LoadConfiguration(componentConfigStorage);
            launcher.AcquireServices();
            launcher.Start();
            if (launcher.LaunchFailed)
            {
                Lornevia.CommonAndInterfaces.Utility.Logging.MsgLog.LogErrorMessageByID( "ADE1", "LaunchComponents - Error(s) occurred (see the debug log for detailed info)", "");
            }
            // Total counts from the construction of the local timer, so the figure covers all four
            // launcher steps.
            int time = timer.Total();
            if(DisplayTimingInfo)
            {
                MessageLogger.LogMessage("Startup timing info ==> Launching of components took a total of " + time.ToString(CultureInfo.InvariantCulture) + " ms", MessageType.Debug);
            }
            // Now we expect all services and trace object to be registered
            // Do the last launching stuff
            MsgLog.Initialize(launcher.GetService(typeof(IStatusMessageSink3)));
            // Flushes everything logged during startup and turns caching off, so later messages go
            // straight to MsgLog while MsgLog.IsOk holds.
            MessageLogger.RegisterCachedMessages();
            return !launcher.LaunchFailed;
        }

        public bool ShutdownComponents()
        {
            // Stop runs before ReleaseServices, the reverse of the launch order. The method
            // returns true whatever the launcher reports.
            launcher.Stop();
            launcher.ReleaseServices();
            return true;
        }
        #endregion

        /// <summary>
        /// Root folder for installation denoting the application
        /// eg. c:\DevelopmentStuff\DotNetComponentManager\$(ConfigurationName)
        /// </summary>
        public string InstallationRootCatalog { get { return installationRootCatalog; } set { installationRootCatalog = value; } }
        /// <summary>
        /// Root folder for application data. eg. "C:\XSE100-00528"
        /// Shallbe used as base spot for data the component writes to from its kernel
        /// Please do not save data in the root folder. Use subdirectories only
        /// </summary>
        public string ApplicationDataRootCatalog 
        { 
            get { return applicationDataRootCatalog; } 
            // A null or empty value is stored without touching the file system; otherwise the
            // folder is created when it is missing.
            set 
            { 
                applicationDataRootCatalog = value;
                if(!string.IsNullOrEmpty( applicationDataRootCatalog ))
                {
                    if(!Directory.Exists( applicationDataRootCatalog ))
                    {
                        Directory.CreateDirectory(applicationDataRootCatalog);
                    }
                }
            }
        }

        internal string ConfigStoragePath { get { return configStoragePath; } }

        /// <summary>
        /// Resets the start mark of the shared static timer; the next LogElapsedTime measures from
        /// this point.
        /// </summary>
        internal static void StartTimer()
        {
            timer.Start();
        }

        /// <summary>
        /// format must contain a {0} placeholder for the milliseconds. The message is built even when
        /// timing display is off, and it is dropped then.
        /// </summary>
        internal static void LogElapsedTime(string format)
        {
            // Elapsed also moves the start mark to now. For example, StartTimer at 0 ms, a log at
            // 120 ms reports 120, and another at 150 ms reports 30.
            int elapsed = timer.Elapsed();
            string message = string.Format(CultureInfo.InvariantCulture, format, elapsed);
            if (displayTimingInformation) MessageLogger.LogMessage(message, MessageType.Debug);
        }

        #region Initialization
        /// <summary>
        /// The order matters: StoragePath is read before loading, settings come before launch
        /// information, and the SystemInfo copy runs last, once componentConfigStorage is assigned
        /// so the copy does not return early. Exceptions from the storage propagate; otherwise the
        /// result is true.
        /// </summary>
        private bool InitializeConfigurationContext(IHierarchicalParameterStg context)
        {
            componentConfigStorage = context;
            configStoragePath = componentConfigStorage.StoragePath;
            
            // Load the component System info
            LoadSettings(componentConfigStorage);
            ComponentLauncher.LoadGroupLaunchInformation();
            
            // Load the components info, but do not create them yet
            launcher.LoadComponentLaunchInformation(componentConfigStorage);  
            
            CopySystemInfoFromConfigToGlobalStg();
            return true;
        }

        static bool displayTimingInformation = true;
        /// <summary>
        /// After reading the flag, NavigateUp returns the storage to its original level so the
        /// later readers of the same object start from the root. When there is no Components node
        /// it returns false and leaves the flag unchanged.
        /// </summary>
        private static bool LoadSettings(IHierarchicalParameterStg stg)
        {
            if (stg.NavigateDown("Components"))
            {
                displayTimingInformation = stg.GetValue("DisplayTimingInformation", true);
                stg.NavigateUp();
                return true;
            }
            return false;
        }
        
        private void CheckInstallationRootCatalog()
        {
            Assembly execAssembly = Assembly.GetExecutingAssembly();
            string assemblyLocation = execAssembly.Location;
            if (string.IsNullOrEmpty(installationRootCatalog))
            {
            }
        }

        /// <summary>
        /// Each value under the SystemInfo subtree is read as a string (empty as default) and
        /// written to global storage under the same key, overwriting any value already there.
        /// </summary>
        private void CopySystemInfoFromConfigToGlobalStg()
        {
            if (ConfigurationParameterStorage == null) return;
            if (GlobalParameterStorage == null) return;
            IHierarchicalParameterStg systemKeys = ConfigurationParameterStorage.Clone( "SystemInfo" );
            if (systemKeys == null)
                return;

            foreach (string key in systemKeys.GetValues())
            {
                string value = systemKeys.GetValue(key, "");
                GlobalParameterStorage.SetValue(key, value);
            }
        }
        #endregion

        #region Implementation
        #region Timer
        /// <summary>
        /// A single instance shared by every caller of StartTimer and LogElapsedTime, so each
        /// reading covers the span since the latest StartTimer or LogElapsedTime call from any
        /// component.
        /// </summary>
        static Timer timer = new Timer();
        #endregion
        #endregion
        #region IServiceProvider Members
        public object GetService(Type serviceType)
        {
            return launcher.GetService(serviceType);
        }
         
        /// <summary>
        /// Any exception thrown by the component query yields null; otherwise the result is
        /// whatever the query set.
        /// </summary>
        public object GetComponentByName(string name, Guid serviceId)
        {
            object result = null;
            IComponentIntegrator integrator = (IComponentIntegrator)launcher;
            try
            {
                integrator.QueryComponentService(name, ref serviceId, out result);
            }
            catch (Exception)
            {
                return null;
            }
            return result;
        }

        #endregion

        #region IContainerPointer Members

        public object ContainerPointer
        {
            // Returns null when there is no launcher, and the setter then does nothing.
            get
            {
                if (launcher != null)
                    return launcher.ContainerPointer;
                return null;
            }
            set
            {
                if (launcher != null)
                    launcher.ContainerPointer = value;
            }
        }

        #endregion
    }

    /// <summary>
    /// first stays fixed at construction for Total, while start is moved by both Start and Elapsed;
    /// results are truncated to whole milliseconds.
    /// </summary>
    class Timer
    {
        private DateTime first;
        private DateTime start;

        internal Timer()
        {
            first = start = DateTime.Now;
        }

        internal void Start()
        {
            start = DateTime.Now;
        }

        internal int Elapsed()
        {
            DateTime current = DateTime.Now;
            TimeSpan elapsed = current.Subtract(start);
            // Moving start forward makes consecutive Elapsed calls measure back-to-back intervals
            // instead of a running total.
            start = current;
            return (int)elapsed.TotalMilliseconds;
        }

        internal int Total()
        {
            TimeSpan elapsed = DateTime.Now.Subtract(first);
            return (int)elapsed.TotalMilliseconds;
        }
    }
    // Interface for logging from other managed services
    public interface IProgressLog
    {
        void LogInfo(string info);
    }
    class MessageLogger
    {
        internal static void LogMessage(string message, MessageType type)
        {
            // Messages are queued both before the first flush and whenever MsgLog is not ready;
            // the latter stay queued until RegisterCachedMessages runs again.
            if (caching || !MsgLog.IsOk)
                messages.Enqueue(new MessageInfo(message, type));
            else
                Log(message, type);
        }

        internal static void RegisterCachedMessages()
        {
            // The queue is drained in arrival order (first in, first out), and only then cleared.
            foreach (MessageInfo info in messages )
            {
                Log(info.Text, info.Type);
            }
            messages.Clear();
            caching = false;
        }

        static void Log(string message, MessageType type)
        {
            switch (type)
            {
                case MessageType.Debug:
                    MsgLog.LogDebugMessage(message);
                    break;
                case MessageType.Information:
                    MsgLog.LogInfoMessage(message);
                    break;
                case MessageType.Warning:
                    MsgLog.LogWarningMessage(message);
                    break;
                case MessageType.Error:
                    MsgLog.LogErrorMessage(message);
                    break;
                default:
                    break;
            }
        }

        internal class MessageInfo
        {
            string message;
            MessageType type;
            internal MessageInfo(string m, MessageType t)
            {
                message = m;
                type = t;
            }
            internal MessageType Type { get { return type; } }
            internal string Text { get { return message; } }
        }

        static Queue<MessageInfo> messages = new Queue<MessageInfo>();
        static bool caching = true;
    }

    /// <summary>
    /// Adapts a .NET IEnumerator to COM IEnumUnknown. The constructor resets the source so
    /// enumeration starts at the first element.
    /// </summary>
    internal class IEnumUnknownImpl : IEnumUnknown
    {
        #region Construction And Destruction
        internal IEnumUnknownImpl(IEnumerator src)
        {
            source = src;
            source.Reset();
        }
        #endregion
        #region IEnumUnknown Members

        void IEnumUnknown.Clone(out IEnumUnknown ppenum)
        {
            throw new Exception("The method or operation is not implemented.");
        }

        /// <summary>
        /// At most one element is returned whatever celt asks for: pceltFetched is 1 while items
        /// remain, and 0 with a null rgelt at the end. For example, celt 5 with three items left
        /// still yields one.
        /// </summary>
        void IEnumUnknown.RemoteNext(uint celt, out object rgelt, out uint pceltFetched)
        {
            if (source.MoveNext())
            {
                rgelt = source.Current;
                pceltFetched = 1;
            }
            else
            {
                rgelt = null;
                pceltFetched = 0;
            }
        }

        void IEnumUnknown.Reset()
        {
            source.Reset();
        }

        void IEnumUnknown.Skip(uint celt)
        {
            throw new Exception("The method or operation is not implemented.");
        }

        #endregion
        IEnumerator source;
    }
}
