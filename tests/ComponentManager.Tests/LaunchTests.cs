/*
 * Checks the launch rules of ComponentManager through a test host that builds the configuration
 * from "path=value" lines. Components run phase by phase in StartOrder and shut down in reverse.
 * Calls are gathered in the shared static Recorder.Calls, and failures reach the Sink component's
 * messages.
 */
using System.Linq;
using Lornevia.CommonAndInterfaces.Interop.Object;
using Xunit;

namespace ComponentManagerTests
{
    public class LaunchTests
    {
        /// <summary>
        /// Late is listed first but has StartOrder 20, so Early runs first; Late names its class by
        /// Type "module;class", while Early uses Assembly and Class, and each "Name|Label" line
        /// gives the label that prefixes that component's calls.
        /// </summary>
        [Fact]
        public void LaunchesInStartOrderAndShutsDownInReverse()
        {
            bool launched;
            var manager = Host.Launch(new[]
            {
                "Components|DisplayTimingInformation=false",
                "Components|Late|StartOrder=20", "Components|Late|Type=" + Host.Module + ";" + typeof(Recorder).FullName, "Late|Label=late",
                "Components|Early|StartOrder=10", "Components|Early|Assembly=" + Host.Module, "Components|Early|Class=" + typeof(Recorder).FullName, "Early|Label=early",
            }, out launched);

            Assert.True(launched);
            Assert.NotNull(Recorder.Provider);
            // Each phase runs for all components before the next begins: every LoadConfiguration,
            // then every AcquireServices, then every Start.
            Assert.Equal(new[]
            {
                "early LoadConfiguration", "late LoadConfiguration", "early AcquireServices", "late AcquireServices", "early Start", "late Start",
            }, Recorder.Calls);

            // Calls is static and shared, so it is cleared to check shutdown alone.
            Recorder.Calls.Clear();
            Assert.True(manager.ShutdownComponents());
            // Shutdown reverses the order within each phase: all Stop calls first, then all
            // ReleaseServices.
            Assert.Equal(new[] { "late Stop", "early Stop", "late ReleaseServices", "early ReleaseServices" }, Recorder.Calls);
        }

        [Fact]
        public void LaunchInformationRules()
        {
            bool launched;
            Host.Launch(Host.Component("Launch groups", 1, typeof(Recorder))
                .Concat(new[] { "Components|NoLaunchInfo|StartOrder=2", "NoLaunchInfo|Label=NoLaunchInfo" })
                .Concat(new[] { "Components|NoStartOrder|Type=" + Host.Module + ":" + typeof(Recorder).FullName, "NoStartOrder|Label=NoStartOrder" })
                .Concat(Host.Component("Ordered", 9999, typeof(Recorder))), out launched);

            // The launch still succeeds although an entry has a StartOrder but no Type; the Type
            // here uses ':' as its separator.
            Assert.True(launched);
            // Only two of the four entries become components, Ordered and NoStartOrder.
            Assert.Equal(2, ((IObjectInfo)Recorder.Provider).SubObjectsCount);
            // The component without a StartOrder starts after the one at 9999.
            Assert.Equal(new[] { "Ordered Start", "NoStartOrder Start" }, Recorder.Calls.Where(c => c.EndsWith(" Start")));
        }

        [Fact]
        public void MissingModuleOrMalformedClsidFailsTheLaunchButNotTheOthersAndTheFailureReachesTheSink()
        {
            bool launched;
            Host.Launch(new[] { "Components|BadClsid|StartOrder=0", "Components|BadClsid|CLSID=not-a-guid",
                "Components|Missing|StartOrder=1", "Components|Missing|Type=Missing.dll;Missing.Component" }
                .Concat(Host.Component("Present", 2, typeof(Sink))), out launched);

            // One failed creation makes the whole launch report false, yet the remaining component
            // still gets all three of its calls.
            Assert.False(launched);
            Assert.Equal(new[] { "Present LoadConfiguration", "Present AcquireServices", "Present Start" }, Recorder.Calls);
            // Creation failures at orders 0 and 1 are posted as Debug messages and still reach the
            // sink that starts at order 2.
            Assert.Contains("Debug Failed to create instance - BadClsid", Sink.Messages);
            Assert.Contains("Debug Failed to create instance - Missing", Sink.Messages);
        }
    }
}
