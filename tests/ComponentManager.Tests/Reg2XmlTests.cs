/*
 * Checks Reg2Xml.Convert and its dialog against a key written under HKEY_CURRENT_USER. A
 * conversion is expected to log its steps up to the storage copy and then end with "Aborted,
 * CopyStorage failed". Inputs are checked before any step is logged, and an absent key stops the
 * conversion after its first step.
 */
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Lornevia.ComponentManagement.ComponentManager;
using Microsoft.Win32;
using Xunit;

namespace ComponentManagerTests
{
    public class Reg2XmlTests
    {
        /// <summary>
        /// The tests pass this path with '|' separators in one place and with '\' in others, and
        /// both forms reach the same steps.
        /// </summary>
        private const string SourceKey = @"Software\ComponentManagerTests\Source";
        /// <summary>The progress up to the copy, where Mono's missing COM activation ends the conversion.</summary>
        private static readonly string[] CopyStepLines = new[] { "Opening registry storage...", "Opening registry storage finished", "Opening Xml storage...", "Opening Xml storage finished", "Copy storage..." };
        private static readonly string XmlFile = Path.Combine(Path.GetTempPath(), "ComponentManagerTests.xml");

        /// <summary>
        /// CreateSubKey creates the key or opens it when it exists, so repeated runs reuse
        /// Source\Child with Value "1" and the source path always exists.
        /// </summary>
        private static void WriteSourceKey()
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(SourceKey + @"\Child"))
            {
                key.SetValue("Value", "1");
            }
        }

        [Fact]
        public void ConvertReportsEachStep()
        {
            WriteSourceKey();
            var log = new ProgressLog();
            string result;

            Assert.False(Reg2Xml.Convert(SourceKey.Replace('\\', '|'), XmlFile, log, out result));
            Assert.Equal("Aborted, CopyStorage failed", result);
            // Only the first five progress lines are fixed by the test; anything logged after them
            // is not compared.
            Assert.Equal(CopyStepLines, log.Lines.Take(5));
        }

        [Fact]
        public void ConvertRejectsMissingInput()
        {
            var log = new ProgressLog();
            string result;

            // Empty inputs are rejected before any step is logged, so the shared log is still
            // empty after both calls.
            Assert.False(Reg2Xml.Convert("", XmlFile, log, out result));
            Assert.Equal("Source registry path can't be empty", result);
            Assert.False(Reg2Xml.Convert(SourceKey, "", log, out result));
            Assert.Equal("Destiantion file path can't be empty", result);
            Assert.Empty(log.Lines);
            // An absent key makes OpenRegistryStg return null, and Convert stops after the opening
            // step, logging the failure line.
            Assert.False(Reg2Xml.Convert(@"Software\ComponentManagerTests\Absent", XmlFile, log, out result));
            Assert.Equal("Aborted, GetSource failed", result);
            Assert.Equal(new[] { "Opening registry storage...", "Failed in ParamStg.OpenRegistryStg" }, log.Lines);
        }

        [Fact]
        public void DialogLogsTheConversion()
        {
            WriteSourceKey();
            using (var form = new Reg2XmlForm())
            {
                form.Show();
                var log = (ListBox)form.Controls["log"];
                var convert = (Button)form.Controls["convertButton"];

                // With both fields empty, the list gets only the rejection text, which the click
                // handler adds as the result.
                convert.PerformClick();
                Assert.Equal(new[] { "Source registry path can't be empty" }, log.Items.Cast<string>());

                // The list is cleared so the next assertions see only the second conversion.
                log.Items.Clear();
                form.Controls["sourcePath"].Text = SourceKey;
                form.Controls["xmlFile"].Text = XmlFile;
                convert.PerformClick();
                Assert.Equal(CopyStepLines, log.Items.Cast<string>().Take(5));
                // The result is the last item because the click handler adds it after Convert
                // returns.
                Assert.Equal("Aborted, CopyStorage failed", log.Items.Cast<string>().Last());
            }
        }
    }
}
