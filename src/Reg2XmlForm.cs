/*
 * Shows a dialog with a source-path field, an XML-file field, a Convert button and a log list. A
 * click passes the fields' text to Reg2Xml.Convert with the form itself as the IProgressLog, so
 * each progress line lands in the list through LogInfo, followed by the result string. Every
 * control is given a Name, so it can be reached through Controls by that name.
 */
using System;
using System.Windows.Forms;

namespace Lornevia.ComponentManagement.ComponentManager
{
    /// <summary>
    /// Dialog for conversion from Registry paramstg to XML paramstg; the progress of Reg2Xml and its
    /// result are listed in the log.
    /// </summary>
    public class Reg2XmlForm : Form, IProgressLog
    {
        private TextBox sourcePath = new TextBox();
        private TextBox xmlFile = new TextBox();
        private Button convertButton = new Button();
        private ListBox log = new ListBox();

        public Reg2XmlForm()
        {
            Text = "Registry to XML";
            Width = 520;
            Height = 360;
            AddField("Source registry path", "sourcePath", sourcePath, 12);
            AddField("XML file", "xmlFile", xmlFile, 40);
            convertButton.Name = "convertButton";
            convertButton.Text = "Convert";
            convertButton.SetBounds(140, 68, 100, 24);
            convertButton.Click += new EventHandler(ConvertButton_Click);
            log.Name = "log";
            log.SetBounds(12, 100, 480, 200);
            Controls.Add(convertButton);
            Controls.Add(log);
        }

        #region IProgressLog Members

        public void LogInfo(string info)
        {
            log.Items.Add(info);
        }

        #endregion

        /// <summary>
        /// The label sits 3 pixels below the box's top so their text lines up; the second field at
        /// top 40 ends at 60, leaving the button at y 68.
        /// </summary>
        private void AddField(string caption, string name, TextBox box, int top)
        {
            Label label = new Label();
            label.Text = caption;
            label.SetBounds(12, top + 3, 128, 20);
            box.Name = name;
            box.SetBounds(140, top, 352, 20);
            Controls.Add(label);
            Controls.Add(box);
        }

        /// <summary>
        /// The result is added after any progress lines Convert logged, so it is the last list
        /// item; Convert's boolean return is not used.
        /// </summary>
        private void ConvertButton_Click(object sender, EventArgs e)
        {
            string result;
            Reg2Xml.Convert(sourcePath.Text, xmlFile.Text, this, out result);
            LogInfo(result);
        }
    }
}
