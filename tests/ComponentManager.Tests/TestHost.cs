using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Lornevia.CommonAndInterfaces.Interop.PersistState;
using Lornevia.CommonAndInterfaces.Interop.StatusMessageManagement;
using Lornevia.CommonAndInterfaces.Interop.StructuredParameterStorage;
using Lornevia.CommonAndInterfaces.ManagedInterfaces;
using Lornevia.CommonAndInterfaces.Utility;
using Lornevia.CommonAndInterfaces.Utility.Logging;
using Lornevia.ComponentManagement.ComponentManager;
using Xunit;

// MsgLog, the message cache, the timer and DisplayTimingInformation are static.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ComponentManagerTests
{
    /// <summary>A test component: records each lifecycle call as "label call", the label read from its own node.</summary>
    public class Recorder : IComponentRunControl
    {
        public static readonly List<string> Calls = new List<string>();
        public static IServiceProvider Provider;
        protected string label = "-";

        public bool LoadConfiguration(IHierarchicalParameterStg configuration)
        {
            label = configuration.GetValue("Label", "-");
            return Record("LoadConfiguration");
        }
        public bool AcquireServices(IServiceProvider serviceProvider)
        {
            Provider = serviceProvider;
            return Record("AcquireServices");
        }
        public bool Start() { return Record("Start"); }
        public bool Stop() { return Record("Stop"); }
        public bool ReleaseServices() { return Record("ReleaseServices"); }

        protected bool Record(string call)
        {
            Calls.Add(label + " " + call);
            return true;
        }
    }

    /// <summary>A service that only Sink serves. Mono gives an interface without a GuidAttribute an empty GUID, which every component matches.</summary>
    [Guid("6A1C3F52-0B8E-4C1D-9A57-3E2B8D4F7C10")]
    public interface ISinkService { }

    public class Sink : Recorder, IStatusMessageSink3, ISinkService
    {
        public static readonly List<string> Messages = new List<string>();
        public void PostMessage(string severity, string messageId, string text) { Messages.Add(severity + " " + text); }
    }

    /// <summary>Marks the state storage it gets with a sub-key per call; its save reports failure.</summary>
    public class PersistDN : Sink, IPersistStateDN
    {
        public void LoadState_r(object state, int flag, object clients, out int result) { Mark(state, "LoadState"); result = 0; }
        public void SaveState_r(object state, int flag, object clients, out int result) { Mark(state, "SaveState"); result = 1; }
        internal static void Mark(object state, string key)
        {
            object unused;
            ((IStructuredParameterStorageDN)state).OpenKey_r(key, out unused);
        }
    }

    public class Persist : Recorder, IPersistState
    {
        public void LoadState(object state, bool readOnly, object clients) { PersistDN.Mark(state, "LoadState"); }
        public void SaveState(object state, bool readOnly, object clients) { PersistDN.Mark(state, "SaveState"); }
    }

    public class ProgressLog : IProgressLog
    {
        public readonly List<string> Lines = new List<string>();
        public void LogInfo(string info) { Lines.Add(info); }
    }

    internal static class Host
    {
        internal static readonly string BinFolder = Path.GetDirectoryName(typeof(Recorder).Assembly.Location);
        internal static readonly string Module = Path.GetFileName(typeof(Recorder).Assembly.Location);

        /// <summary>The entries of a component launched as "Module;Type", with its own node's Label.</summary>
        internal static string[] Component(string name, int startOrder, Type type)
        {
            return new[] { "Components|" + name + "|StartOrder=" + startOrder, "Components|" + name + "|Type=" + Module + ";" + type.FullName, name + "|Label=" + name };
        }

        /// <summary>A configuration built through ParamStg from entries "Key|SubKey|Value=text".</summary>
        internal static ParamStg Config(IEnumerable<string> entries)
        {
            ParamStg stg = ParamStg.NewXMLStg("Configuration");
            foreach (string entry in entries)
            {
                string[] keys = entry.Substring(0, entry.IndexOf('=')).Split('|');
                object node = stg.RAWSTG;
                foreach (string key in keys.Take(keys.Length - 1))
                {
                    ((IStructuredParameterStorageDN)node).OpenKey_r(key, out node);
                    stg.NavigateDown(key);
                }
                stg.SetValue(keys.Last(), entry.Substring(entry.IndexOf('=') + 1));
                foreach (string key in keys.Skip(1))
                    stg.NavigateUp();
            }
            return stg;
        }

        /// <summary>Launches a new ComponentManager as a host does, with no sink left from an earlier launch.</summary>
        internal static ComponentManager Launch(IEnumerable<string> entries, out bool launched)
        {
            Recorder.Calls.Clear();
            Sink.Messages.Clear();
            MsgLog.Initialize(null);
            ComponentManager manager = new ComponentManager();
            manager.ConfigurationParameterStorage = Config(entries);
            launched = manager.LaunchComponents(BinFolder);
            return manager;
        }
    }
}
