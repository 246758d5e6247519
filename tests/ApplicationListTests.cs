/*
 * Drives the main window through the harness on a copy of the share, picking a user and checking
 * the application rows, sizes, icons, filter, refresh, log menu and the message boxes raised by
 * settings errors. Each test searches for a user, selects it, and then asserts on the file list or
 * on private fields read by name. The final test calls the private static StripVersionSuffix
 * directly by reflection.
 */
using Dorbefen.FlexProfiles.Support;
using Dorbefen.FlexProfiles.Support.Properties;
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace EvteToSupport.Tests
{
    public class ApplicationListTests
    {
        [Fact]
        public void SelectingAUserListsTheApplicationsWithSizesAndLogs()
        {
            Harness.Run(h =>
            {
                using (FileStream excel = File.OpenWrite(Path.Combine(h.Share, "archives/hq/alice/Archives/Office/Excel.zip")))
                {
                    // 5L << 30 is 5,368,709,120 bytes, or 5 GiB. Divided by 1024, that is the
                    // 5,242,880 KB expected in the Excel row. The long literal keeps the shift out
                    // of int range.
                    excel.SetLength(5L << 30);
                }

                h.Open();
                h.Search("alice");
                h.SelectUser("alice");
                // Rows are sorted ordinally before the comparison, so the test does not depend on
                // the order the list holds them in. Each row reads "title|size|backup size|OS",
                // and an empty column means that archive is absent.
                Assert.Equal(new[]
                {
                    "Browser/Mozilla Firefox|1 KB|1 KB|Win10",
                    "Browser/Mozilla Firefox|1 KB||Win11",
                    "Notepad|1 KB||",
                    "Office/Microsoft Excel|5,242,880 KB||",
                    "Office/Microsoft Outlook||1 KB|",
                    "Office/Microsoft Word|13 KB|8 KB|",
                }, h.Rows().OrderBy(row => row, StringComparer.Ordinal));
                Assert.Equal("Total sizes: Profile archives 5,242,893 KB – Profile archive backups 9 KB", h.Get<Label>("TotalSizeLabel").Text);
                // The icon key is expected to be the .ini's .ico path under the configuration
                // share, kept relative as the settings give it.
                Assert.Equal(h.Files.Items.Cast<ListViewItem>().Single(row => row.Text.EndsWith("Word")).ImageKey, Path.Combine("stubs/share/config/general/Office", "Word.ico"));
                Assert.True(h.Get<Button>("LogViewButton").Enabled);
                // Each log menu entry is the file name, a U+200E mark and the size in parentheses.
                Assert.Equal(new[] { "FlexEngine.log \u200E(1 KB)", "FlexEngine-old.log \u200E(1 KB)", "FlexSyncToolStatus-20261201.log \u200E(1 KB)" }, LogMenu(h));
                Assert.Empty(h.Messages);
            });
        }

        [Fact]
        public void FilterNarrowsTheRowsAndEscapeBringsThemBack()
        {
            Harness.Run(h =>
            {
                h.Open();
                h.Search("alice");
                h.SelectUser("alice");
                TextBox filter = h.Get<TextBox>("FileSearchBox");
                // The upper-case filter still matching the three Office rows shows the test
                // expects the match to ignore case.
                filter.Text = "OFFICE";
                h.Call("OnFileSearchBoxKeyUp", filter, new KeyEventArgs(Keys.E));
                Assert.Equal(3, h.Files.Items.Count);
                filter.Text = "xyz";
                h.Call("OnFileSearchBoxKeyUp", filter, new KeyEventArgs(Keys.Z));
                Assert.Equal(0, h.Files.Items.Count);
                Assert.Equal("No applications found", h.Files.EmptyText);
                // Escape is sent as a key down followed by a key up, and the full six rows are
                // expected back only after both.
                h.Call("OnFileSearchBoxKeyDown", filter, new KeyEventArgs(Keys.Escape));
                h.Call("OnFileSearchBoxKeyUp", filter, new KeyEventArgs(Keys.Escape));
                Assert.Equal(6, h.Files.Items.Count);
            });
        }

        [Fact]
        public void RefreshRereadsTheConfigurationShare()
        {
            Harness.Run(h =>
            {
                h.Open();
                h.Search("alice");
                h.SelectUser("alice");
                // Word.ini is rewritten after the rows are built, so the new title can only appear
                // if the refresh reads the share again.
                File.WriteAllText(Path.Combine(h.Share, "config/general/Office/Word.ini"), "[Settings]\nTitle=Word 365\n");
                h.Call("OnRefreshButtonClick", null, EventArgs.Empty);
                Assert.Contains(h.Rows(), row => row.StartsWith("Office/Word 365|13 KB|8 KB"));
            });
        }

        [Fact]
        public void UserWithoutArchivesShowsTheEmptyText()
        {
            Harness.Run(h =>
            {
                h.Open();
                h.Search("bob");
                h.SelectUser("bob");
                Assert.Equal(0, h.Files.Items.Count);
                Assert.Equal("No personalization settings found", h.Files.EmptyText);
                Assert.False(h.Get<Button>("LogViewButton").Enabled);
            });
        }

        [Fact]
        public void BackupAndLogPathErrorsGiveTheirMessages()
        {
            Harness.Run(h =>
            {
                h.Open();
                h.Search("alice");
                // Each setting takes effect on the next selection, and SelectUser resets the
                // selection first so that picking alice again is seen as a change. The three
                // settings produce one message each: a backup path without the %USERNAME%
                // placeholder, a backup path whose label differs from the archive's, and two log
                // paths matching one folder.
                Settings.Default.ProfileArchiveBackupPath = new Hashtable { ["stubs/share/backups/hq"] = "HQ" };
                h.SelectUser("alice");
                Settings.Default.ProfileArchiveBackupPath = new Hashtable { ["stubs/share/backups/hq/%USERNAME%"] = "Branch" };
                h.SelectUser("alice");
                Settings.Default.ProfileArchiveBackupPath = null;
                Settings.Default.LogFilePath = new Hashtable { ["stubs/share/logs/hq/%USERNAME%/FlexEngine.log"] = "HQ", ["stubs/share/logs/hq/%USERNAME%/Other.log"] = "HQ" };
                h.SelectUser("alice");
                Assert.Equal(3, h.Messages.Count);
                Assert.Contains("is not a valid '<profileArchiveBackupPath>' setting ('%USERNAME%' placeholder is missing)", h.Messages[0]);
                Assert.Contains("Matching profile archive backup path 'stubs/share/backups/hq/alice' has label 'Branch'", h.Messages[1]);
                Assert.Contains("Profile archive folder 'alice' matches multiple log file paths", h.Messages[2]);
            });
        }

        [Fact]
        public void VersionSuffixIsStrippedOnlyWhenItNamesAWindowsVersion()
        {
            MethodInfo strip = typeof(MainForm).GetMethod("StripVersionSuffix", BindingFlags.NonPublic | BindingFlags.Static);
            // The second element stands for the out parameter; Invoke writes its value back into
            // the array, which is why arguments[1] is read afterwards.
            object[] arguments = { Path.Combine("Office", "Word-Win10.zip"), null };
            Assert.Equal(Path.Combine("Office", "Word.zip"), strip.Invoke(null, arguments));
            Assert.Equal("WIN10", arguments[1].ToString());
            // "-winword" is not a Windows version, so the name is returned unchanged and the OS
            // comes back as UNDEFINED.
            arguments = new object[] { "Word-winword.zip", null };
            Assert.Equal("Word-winword.zip", strip.Invoke(null, arguments));
            Assert.Equal("UNDEFINED", arguments[1].ToString());
        }

        /// <summary>
        /// Reads the texts of the first item group of the log button's context menu.
        /// </summary>
        private static string[] LogMenu(Harness h)
        {
            ComponentFactory.Krypton.Toolkit.KryptonDropButton button = h.Get<ComponentFactory.Krypton.Toolkit.KryptonDropButton>("LogViewButton");
            return button.KryptonContextMenu.Items[0].Items.Select(item => item.Text).ToArray();
        }
    }
}
