using System;
using System.IO;
using System.Windows.Forms;
using Lornevia.CommonAndInterfaces.Interop.StatusMessageManagement;
using Lornevia.CommonAndInterfaces.ManagedInterfaces;
using Lornevia.CommonAndInterfaces.Utility;
using Lornevia.ComponentManagement.ComponentManager;

namespace ExampleHost
{
    /// <summary>
    /// Plays the host application: launches the components of an XML configuration, prints the
    /// global storage and shuts them down; with the argument "reg2xml" it shows the Registry to XML
    /// dialog instead.
    /// </summary>
    static class Program
    {
        [STAThread]
        static int Main(string[] args)
        {
            if (args.Length == 1 && args[0] == "reg2xml")
            {
                Application.Run(new Reg2XmlForm());
                return 0;
            }
            string programFolder = Path.GetDirectoryName(typeof(Program).Assembly.Location);
            string configFile = args.Length > 0 ? args[0] : Path.Combine(programFolder, "ConfigurationStg.xml");
            string dataFolder = args.Length > 1 ? args[1] : Path.Combine(Path.GetTempPath(), "ComponentManagerExample");

            ComponentManager manager = new ComponentManager();
            manager.InstallationRootCatalog = programFolder;
            manager.ApplicationDataRootCatalog = dataFolder;
            manager.ConfigurationParameterStorage = ParamStg.OpenXMLStg(configFile);
            manager.GlobalParameterStorage = ParamStg.NewXMLStg("GlobalStorage");
            bool launched = manager.LaunchComponents(programFolder);
            Console.WriteLine("Launch " + (launched ? "succeeded" : "failed"));
            IHierarchicalParameterStg global = manager.GlobalParameterStorage;
            foreach (string name in global.GetValues())
            {
                Console.WriteLine("Global storage: " + name + " = " + global.GetValue(name, ""));
            }
            manager.ShutdownComponents();
            return launched ? 0 : 1;
        }
    }

    /// <summary>
    /// The host's own component: writes each lifecycle call, the value "Greeting" of its
    /// configuration node and each log message that it receives as the status message sink.
    /// </summary>
    public class ExampleComponent : IComponentRunControl, IStatusMessageSink3
    {
        public bool LoadConfiguration(IHierarchicalParameterStg configuration)
        {
            Console.WriteLine("ExampleComponent: LoadConfiguration, Greeting = " + configuration.GetValue("Greeting", ""));
            return true;
        }

        public bool AcquireServices(IServiceProvider serviceProvider) { return Write("AcquireServices"); }
        public bool Start() { return Write("Start"); }
        public bool Stop() { return Write("Stop"); }
        public bool ReleaseServices() { return Write("ReleaseServices"); }

        public void PostMessage(string severity, string messageId, string text)
        {
            Console.WriteLine("ExampleComponent: log message " + severity + (messageId.Length > 0 ? " " + messageId : "") + ": " + text);
        }

        private static bool Write(string call)
        {
            Console.WriteLine("ExampleComponent: " + call);
            return true;
        }
    }
}
