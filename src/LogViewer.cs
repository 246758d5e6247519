using ComponentFactory.Krypton.Toolkit;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace Dorbefen.FlexProfiles.Support
{
    // Shows a user's log read-only and lets the user switch between the user's logs. Forced debug
    // logging is turned on for the user by the marker file ForceDebugLogging.flag beside the log.
    public class LogViewer : Form
    {
        private const string DEBUG_MARKER = "ForceDebugLogging.flag";

        private readonly string user;

        private readonly Label title = new Label { AutoSize = true, Margin = new Padding(3, 7, 12, 0) };

        private readonly ComboBox logs = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, DisplayMember = "Text", Width = 320, Visible = false };

        private readonly TextBox log = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, WordWrap = false };

        private string shownPath;

        public LogViewer(string user, string logName, string logPath, bool allowForcedDebugLogging)
        {
            this.user = user;
            FlowLayoutPanel top = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 32 };
            top.Controls.AddRange(new Control[] { title, logs });
            if (allowForcedDebugLogging)
            {
                // The marker sits in the log's own folder. The box shows whether it existed when
                // the viewer opened; it does not follow later changes made elsewhere.
                string marker = Path.Combine(Path.GetDirectoryName(logPath), DEBUG_MARKER);
                CheckBox debug = new CheckBox { AutoSize = true, Text = "Force debug logging", Checked = File.Exists(marker), Margin = new Padding(12, 6, 3, 0) };
                debug.CheckedChanged += (sender, e) =>
                {
                    if (debug.Checked)
                    {
                        // Only the file's existence counts, so it is written empty, replacing any
                        // content it had.
                        File.WriteAllText(marker, string.Empty);
                    }
                    else
                    {
                        File.Delete(marker);
                    }
                };
                top.Controls.Add(debug);
            }

            Button close = new Button { Text = "Close", DialogResult = DialogResult.Cancel, Dock = DockStyle.Bottom };
            Controls.AddRange(new Control[] { log, top, close });
            CancelButton = close;
            ClientSize = new Size(800, 500);
            StartPosition = FormStartPosition.CenterParent;
            // Every item in the list must be a KryptonContextMenuItem whose Tag is the log's path
            // as a string, or the casts throw. Setting SelectedItem in SetLogFiles also raises
            // this and reads the log again.
            logs.SelectedIndexChanged += (sender, e) => ShowLog(((KryptonContextMenuItem)logs.SelectedItem).Text, (string)((KryptonContextMenuItem)logs.SelectedItem).Tag);
            ShowLog(logName, logPath);
        }

        public void SetLogFiles(KryptonContextMenuItemCollection items)
        {
            // This keeps the path shown on entry for the comparison below, since selecting an item
            // calls ShowLog, which sets shownPath.
            string path = shownPath;
            // Items are added without clearing the list, so a second call lists every log twice.
            foreach (KryptonContextMenuItem item in items)
            {
                logs.Items.Add(item);
                // The static Equals also copes with an item whose Tag is null.
                if (Equals(item.Tag, path))
                {
                    logs.SelectedItem = item;
                }
            }

            logs.Visible = true;
        }

        // The log is read while its writer may hold it open.
        private void ShowLog(string name, string path)
        {
            shownPath = path;
            Text = title.Text = $"{user}: {name}";
            using (StreamReader reader = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete)))
            {
                // Only the text written so far is shown; nothing reloads it later. A missing file
                // throws.
                log.Text = reader.ReadToEnd();
            }
        }
    }
}
