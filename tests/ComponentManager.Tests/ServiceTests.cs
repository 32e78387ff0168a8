/*
 * Checks the services ComponentManager offers to the host, through GetService, GetComponentByName
 * and its catalog and storage properties. It also checks those offered to components, through the
 * provider captured in Recorder.Provider, which the tests cast to the library's COM-style and
 * managed interfaces. Most tests launch a recorder and a sink, and the sink collects log messages
 * so failures and timings can be checked. Lookup error codes, per-component state persistence and
 * the launch timing message are covered too.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Lornevia.CommonAndInterfaces.Interop.ComponentManagement;
using Lornevia.CommonAndInterfaces.Interop.Object;
using Lornevia.CommonAndInterfaces.Interop.PersistState;
using Lornevia.CommonAndInterfaces.Interop.StatusMessageManagement;
using Lornevia.CommonAndInterfaces.ManagedInterfaces;
using Lornevia.CommonAndInterfaces.Utility;
using Lornevia.ComponentManagement.ComponentManager;
using Xunit;

namespace ComponentManagerTests
{
    public class ServiceTests
    {
        /// <summary>
        /// These are standard COM HRESULTs: E_NOINTERFACE for an unsupported interface and E_FAIL
        /// for an unspecified failure. unchecked lets the negative int hold the high-bit value.
        /// </summary>
        private const int E_NOINTERFACE = unchecked((int)0x80004002);
        private const int E_FAIL = unchecked((int)0x80004005);
        /// <summary>
        /// First is at order 10 and Sink at 20, so First precedes Sink in every enumeration, and
        /// Sink stops first at shutdown.
        /// </summary>
        private static readonly string[] RecorderAndSink = Host.Component("First", 10, typeof(Recorder)).Concat(Host.Component("Sink", 20, typeof(Sink))).ToArray();

        [Fact]
        public void GlobalStorageGetsInstallationRootConfigPathAndSystemInfo()
        {
            var manager = new ComponentManager();
            manager.InstallationRootCatalog = "/opt/host";
            manager.ConfigurationParameterStorage = Host.Config(new[] { "SystemInfo|Site=North", "SystemInfo|Line=2" });
            // The global storage is set after the catalog and the configuration. The test expects
            // it then holds InstallationRootCatalog and ConfigStoragePath, followed by each value
            // of the configuration's SystemInfo node, in that order.
            manager.GlobalParameterStorage = ParamStg.NewXMLStg("Global");

            var global = manager.GlobalParameterStorage;
            Assert.Equal(new[] { "InstallationRootCatalog", "ConfigStoragePath", "Site", "Line" }, global.GetValues());
            Assert.Equal(new[] { "/opt/host", manager.ConfigurationParameterStorage.StoragePath, "North", "2" }, global.GetValues().Select(v => global.GetValue(v, "")));
        }

        [Fact]
        public void HostLooksUpServicesAndComponents()
        {
            bool launched;
            var manager = Host.Launch(RecorderAndSink, out launched);

            // The sink is found both by service type and by component name with its interface
            // GUID, and both lookups give the same instance.
            object sink = manager.GetService(typeof(IStatusMessageSink3));
            Assert.IsType<Sink>(sink);
            Assert.Same(sink, manager.GetComponentByName("Sink", typeof(ISinkService).GUID));
            // A ContainerPointer set on the manager is expected to show through the provider's
            // IContainerPointer.
            manager.ContainerPointer = "container";
            Assert.Equal("container", ((IContainerPointer)Recorder.Provider).ContainerPointer);
        }

        [Fact]
        public void ComponentsReachTheLaunchersServices()
        {
            bool launched;
            var manager = Host.Launch(RecorderAndSink, out launched);
            // The storage is replaced after launch, so the checks below show that the provider
            // reads the manager's current global storage.
            manager.GlobalParameterStorage = ParamStg.NewXMLStg("Global");
            IServiceProvider provider = Recorder.Provider;

            var info = (IComponentInfo)provider;
            object first = info.GetChildByName("First"), sink = info.GetChildByName("Sink");
            // Children come back in StartOrder.
            Assert.Equal(new[] { first, sink }, info.Children.Cast<object>());
            Assert.Same(sink, provider.GetService(typeof(IStatusMessageSink3)));

            var integrator = (IComponentIntegrator)provider;
            IEnumUnknown components;
            object element;
            uint fetched;
            integrator.EnumComponents(out components);
            // RemoteNext hands out one component per call and reports zero fetched once all are
            // given.
            components.RemoteNext(1, out element, out fetched);
            Assert.Same(first, element);
            components.RemoteNext(1, out element, out fetched);
            Assert.Same(sink, element);
            components.RemoteNext(1, out element, out fetched);
            Assert.Equal(0u, fetched);
            Guid sinkId = typeof(ISinkService).GUID;
            // The component lookup by name and the global lookup by interface id both resolve to
            // the sink.
            integrator.QueryComponentService("Sink", ref sinkId, out element);
            Assert.Same(sink, element);
            integrator.QueryGlobalService(ref sinkId, out element);
            Assert.Same(sink, element);

            ((IComponentIntegrator2)provider).GetGlobalConfiguration(out element);
            // GetGlobalConfiguration gives the storage's raw object, not the managed wrapper.
            Assert.Same(manager.GlobalParameterStorage.RawSTG, element);
            Assert.Same(manager.GlobalParameterStorage, ((IComponentManager)provider).GlobalParameterStorage);

            var objectInfo = (IObjectInfo)provider;
            Assert.Equal("ComponentManager", objectInfo.Name);
            Assert.Equal("Manages components", objectInfo.Description);
            objectInfo.EnumSubObjects(out element);
            Assert.Equal(new[] { first, sink }, ((IEnumerable)element).Cast<object>());
            Assert.Equal(2, objectInfo.SubObjectsCount);

            Recorder.Calls.Clear();
            ((IComponentContainer)provider).ShutdownComponents();
            Assert.Equal(new[] { "Sink Stop", "First Stop", "Sink ReleaseServices", "First ReleaseServices" }, Recorder.Calls);
        }

        [Fact]
        public void QueriesForWhatNoComponentServesFail()
        {
            bool launched;
            var manager = Host.Launch(RecorderAndSink, out launched);
            Guid sinkId = typeof(ISinkService).GUID, missingId = Guid.NewGuid();
            object service;

            var unknownName = Assert.ThrowsAny<Exception>(() => ((IComponentIntegrator)Recorder.Provider).QueryComponentService("Nobody", ref sinkId, out service));
            var lacking = Assert.ThrowsAny<Exception>(() => ((IComponentIntegrator2)Recorder.Provider).QueryComponentService("First", ref sinkId, out service));
            var noGlobal = Assert.ThrowsAny<Exception>(() => ((IComponentIntegrator)Recorder.Provider).QueryGlobalService(ref missingId, out service));
            var noGlobal2 = Assert.Throws<COMException>(() => ((IComponentIntegrator2)Recorder.Provider).QueryGlobalService(ref missingId, out service));

            // An unknown name, a component lacking the interface and an unserved global id all
            // give E_NOINTERFACE. Only IComponentIntegrator2.QueryGlobalService reports E_FAIL,
            // and it does so as a COMException.
            Assert.Equal(new[] { E_NOINTERFACE, E_NOINTERFACE, E_NOINTERFACE, E_FAIL }, new[] { unknownName.HResult, lacking.HResult, noGlobal.HResult, noGlobal2.ErrorCode });
            // GetComponentByName returns null instead of throwing in the same cases.
            Assert.Null(manager.GetComponentByName("Nobody", sinkId));
            Assert.Null(manager.GetComponentByName("First", sinkId));
        }

        [Fact]
        public void ComponentsReadInstallationInfoAndControlTheEnvironment()
        {
            bool launched;
            var manager = Host.Launch(Host.Component("First", 10, typeof(Recorder)), out launched);
            // A Guid in the folder name keeps runs apart.
            string dataFolder = Path.Combine(Path.GetTempPath(), "ComponentManagerTests-" + Guid.NewGuid());
            manager.InstallationRootCatalog = "/opt/host";
            manager.ApplicationDataRootCatalog = dataFolder;

            // Setting ApplicationDataRootCatalog is expected to create the folder.
            Assert.True(Directory.Exists(dataFolder));
            var info = (IInstallationInfo2)Recorder.Provider;
            Assert.Equal(new[] { manager.ConfigurationParameterStorage.StoragePath, "/opt/host", dataFolder },
                new[] { info.ConfigStoragePath, info.InstallationRootCatalog, info.ApplicationDataRootCatalog });
            var control = (IInstallationControl)Recorder.Provider;
            // SetEnvVal takes an object, and the int 42 is read back as the string "42".
            control.SetEnvVal("COMPONENT_MANAGER_TEST", 42);
            Assert.Equal("42", control.GetEnvVal("COMPONENT_MANAGER_TEST"));
            // Directory.Delete without recursion succeeds only while the folder is empty.
            Directory.Delete(dataFolder);
        }

        [Fact]
        public void StateIsPersistedInASubKeyPerComponent()
        {
            bool launched;
            Host.Launch(Host.Component("DN", 10, typeof(PersistDN)).Concat(Host.Component("Plain", 20, typeof(Persist))), out launched);
            var persist = (IPersistStateDN)Recorder.Provider;
            var state = ParamStg.NewXMLStg("State");
            int result;

            // Given a storage's raw node, both calls return 0, and each component ends up with its
            // own sub-key, named after it, that holds LoadState and SaveState keys.
            persist.LoadState_r(state.RAWSTG, 0, null, out result);
            Assert.Equal(0, result);
            persist.SaveState_r(state.RAWSTG, 0, null, out result);
            Assert.Equal(0, result);
            Assert.Equal(new[] { "DN", "Plain" }, state.GetSubStgs());
            Assert.Equal(new[] { "LoadState", "SaveState" }, state.Clone("DN").GetSubStgs());
            Assert.Equal(new[] { "LoadState", "SaveState" }, state.Clone("Plain").GetSubStgs());
            // This is expected even with a result of 0: a failed save for DN reaches the sink as a
            // Debug message and not through the result.
            Assert.Contains("Debug Failed to save state for DN", Sink.Messages);

            // A plain object instead of a storage node makes both calls return -1.
            persist.LoadState_r(new object(), 0, null, out result);
            Assert.Equal(-1, result);
            persist.SaveState_r(new object(), 0, null, out result);
            Assert.Equal(-1, result);
        }

        [Theory, InlineData(true), InlineData(false)]
        public void LaunchTimingReachesTheSinkOnlyWhenDisplayed(bool display)
        {
            bool launched;
            // The flag sits directly under Components; display is concatenated as "True" or
            // "False".
            Host.Launch(Host.Component("Sink", 10, typeof(Sink)).Concat(new[] { "Components|DisplayTimingInformation=" + display }), out launched);

            // The total launch time message is expected only when the flag is true.
            Assert.Equal(display, Sink.Messages.Any(m => m.StartsWith("Debug Startup timing info ==> Launching of components took a total of ")));
        }
    }
}
