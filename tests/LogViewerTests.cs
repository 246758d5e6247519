/*
 * Tests the log viewer dialog that the LogViewButton drop-down opens for user alice. The first
 * test checks the dialog's title and its read-only text, switches to another log through the combo
 * box, and toggles the debug check box, which should create and then delete a flag file in alice's
 * log folder. The second test checks that the check box is absent when the setting is off. The
 * Open helper opens the main window, selects alice, and keeps FlexEngine.log open for appending
 * while the test's callback runs. The callback then clicks a menu entry, and the dialog handler
 * runs inside that click.
 */
using ComponentFactory.Krypton.Toolkit;
using Dorbefen.FlexProfiles.Support.Properties;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace EvteToSupport.Tests
{
    public class LogViewerTests
    {
        [Fact]
        public void ViewLogShowsTheLogSwitchesAndForcesDebugLogging()
        {
            Harness.Run(h =>
            {
                // The debug check box is expected to create this file when checked and remove it
                // when unchecked.
                string marker = Path.Combine(h.Share, "logs/hq/alice/ForceDebugLogging.flag");
                List<string> seen = new List<string>();
                // Each stage is recorded in seen and compared after the dialog closes, so one
                // assertion covers all three stages in order.
                h.OnDialog = viewer =>
                {
                    TextBox log = All(viewer).OfType<TextBox>().Single();
                    // The last non-empty line is taken because WriteLine leaves a trailing
                    // newline. It should be the line appended while the writer is still open,
                    // which shows the viewer reads a log another process holds.
                    seen.Add(viewer.Text + "|" + log.ReadOnly + "|" + log.Text.Split('\n').Last(line => line.Length > 0));
                    // Index 2 is expected to switch the dialog to the sync tool status log, as the
                    // second expected entry shows.
                    All(viewer).OfType<ComboBox>().Single().SelectedIndex = 2;
                    seen.Add(viewer.Text + "|" + log.Text.Trim());
                    CheckBox debug = All(viewer).OfType<CheckBox>().Single();
                    // The concatenation runs left to right: the initial state, the value assigned
                    // (true), the flag's existence after checking, the value assigned (false), and
                    // its existence after unchecking, giving "False|True|True|False|False".
                    seen.Add(debug.Checked + "|" + (debug.Checked = true) + "|" + File.Exists(marker) + "|" + (debug.Checked = false) + "|" + File.Exists(marker));
                    // Closing the dialog lets the menu click that showed it return.
                    viewer.Close();
                };
                Open(h, writer =>
                {
                    writer.WriteLine("2026-12-14 09:00:00 [INFO ] still being written");
                    // Without Flush the appended line could still sit in the writer's buffer when
                    // the viewer reads the file.
                    writer.Flush();
                    // The first entry of the drop-down's first group opens FlexEngine.log.
                    h.Get<KryptonDropButton>("LogViewButton").KryptonContextMenu.Items[0].Items[0].PerformClick();
                });
                Assert.Equal(new[]
                {
                    "alice: FlexEngine.log \u200E(1 KB)|True|2026-12-14 09:00:00 [INFO ] still being written",
                    "alice: FlexSyncToolStatus-20261201.log \u200E(1 KB)|2026-12-01 12:00:00 Sync of alice completed: 6 archives",
                    "False|True|True|False|False",
                }, seen);
            });
        }

        [Fact]
        public void WithoutTheSettingThereIsNoDebugCheckBox()
        {
            Harness.Run(h =>
            {
                Settings.Default.AllowForcedDebugLoggingManaged = false;
                // The -1 keeps "dialog never shown" apart from "shown with zero check boxes".
                int boxes = -1;
                h.OnDialog = viewer =>
                {
                    boxes = All(viewer).OfType<CheckBox>().Count();
                    viewer.Close();
                };
                // The second entry of the first group opens a log. The writer is not used here.
                Open(h, writer => h.Get<KryptonDropButton>("LogViewButton").KryptonContextMenu.Items[0].Items[1].PerformClick());
                Assert.Equal(0, boxes);
            });
        }

        /// <summary>
        /// The test callback runs while the writer is open, and the writer is disposed only after
        /// the callback returns.
        /// </summary>
        private static void Open(Harness h, System.Action<StreamWriter> test)
        {
            h.Open();
            h.Search("alice");
            h.SelectUser("alice");
            // FileShare.ReadWrite lets the viewer open the log while this handle is open, and
            // Append keeps the existing content ahead of new lines.
            using (StreamWriter writer = new StreamWriter(new FileStream(Path.Combine(h.Share, "logs/hq/alice/FlexEngine.log"), FileMode.Append, FileAccess.Write, FileShare.ReadWrite)))
            {
                test(writer);
            }
        }

        /// <summary>
        /// Walks the control tree depth-first. Each child comes before its own descendants, and the
        /// parent itself is not included.
        /// </summary>
        private static IEnumerable<Control> All(Control parent) => parent.Controls.Cast<Control>().SelectMany(child => new[] { child }.Concat(All(child)));
    }
}
