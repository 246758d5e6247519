/*
 * Tests resetting and restoring alice's profile archives from the share. Reset deletes each
 * selected archive and writes a marker flag next to it. Restore copies a backup from the backups
 * tree over the archive, also writes the flag, and recreates a missing folder. With the ownership
 * workaround on, files are moved rather than written. h.Messages collects shown messages in order:
 * the confirmation prompt comes first, then the result. The last test calls the private timestamp
 * parser through reflection.
 */
using ComponentFactory.Krypton.Toolkit;
using Dorbefen.FlexProfiles.Support;
using Dorbefen.FlexProfiles.Support.Properties;
using System;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace EvteToSupport.Tests
{
    public class ResetRestoreTests
    {
        /// <summary>
        /// Relative to the share, like every path below.
        /// </summary>
        private const string WORD_ARCHIVE = "archives/hq/alice/Archives/Office/Word.zip";

        /// <summary>
        /// The backup's file name ends in its timestamp in "yyyy-MM-dd HHmmss" form, which the
        /// restore menu turns into a date and time.
        /// </summary>
        private const string DECEMBER_BACKUP = "backups/hq/alice/Office/Word 2026-12-01 170000.zip";

        [Fact]
        public void ResetDeletesTheSelectedArchivesAndWritesTheirFlags()
        {
            Harness.Run(h =>
            {
                Open(h).Select("Office/Microsoft Word");
                // The harness answers the confirmation at Messages[0] with its default answer, so
                // the reset goes ahead and reports success at Messages[1].
                h.Call("OnResetButtonClick", null, EventArgs.Empty);
                Assert.Contains("reset 'Office/Microsoft Word' to the default configuration", h.Messages[0]);
                Assert.Equal("Successfully reset settings to default.", h.Messages[1]);
                Assert.False(File.Exists(Path.Combine(h.Share, WORD_ARCHIVE)));
                // The flag holds exactly one comment line ending in "\n".
                Assert.Equal("# This file is used by EvteTo DEM - DO NOT REMOVE\n", File.ReadAllText(Path.Combine(h.Share, WORD_ARCHIVE + ".flag")));
                // The entry stays in the list after its archive file is gone.
                Assert.Contains(h.Rows(), row => row.StartsWith("Office/Microsoft Word||8 KB"));
                Message message = default;
                // A default Message is enough, because only the key combination matters. Ctrl+A
                // selects all six rows.
                h.Call("ProcessCmdKey", message, Keys.Control | Keys.A);
                Assert.Equal(6, h.Files.SelectedItems.Count);
                h.Call("OnResetButtonClick", null, EventArgs.Empty);
                // With several rows selected, the prompt names the count instead of a title.
                Assert.Contains("reset these 6 profile archives", h.Messages[2]);
                Assert.False(File.Exists(Path.Combine(h.Share, "archives/hq/alice/Archives/Office/Excel.zip")));
            });
        }

        [Fact]
        public void RestoreButtonListsTheBackupsAndCopiesTheChosenOne()
        {
            Harness.Run(h =>
            {
                Open(h).Select("Office/Microsoft Word");
                KryptonDropButton button = h.Get<KryptonDropButton>("RestoreButton");
                button.PerformClick();
                KryptonContextMenuItemCollection items = button.KryptonContextMenu.Items[0].Items;
                // The backup is the second of two entries. Its text is the long date, a space, the
                // long time and the size, taken from the timestamp in its file name.
                Assert.Equal(2, items.Count);
                Assert.Equal(new DateTime(2026, 12, 1, 17, 0, 0).ToLongDateString() + " " + new DateTime(2026, 12, 1, 17, 0, 0).ToLongTimeString() + " \u200E(5 KB)", items[1].Text);
                items[1].PerformClick();
                Assert.Equal("Successfully restored settings.", h.Messages[1]);
                FileInfo archive = new FileInfo(Path.Combine(h.Share, WORD_ARCHIVE));
                Assert.Equal(File.ReadAllBytes(Path.Combine(h.Share, DECEMBER_BACKUP)), File.ReadAllBytes(archive.FullName));
                // The restored archive gets a current write time rather than keeping the backup's
                // time.
                Assert.True(DateTime.Now - archive.LastWriteTime < TimeSpan.FromMinutes(1));
                Assert.True(File.Exists(archive.FullName + ".flag"));
            });
        }

        [Fact]
        public void ContextSubmenuRestoresAndRecreatesAMissingArchiveFolder()
        {
            Harness.Run(h =>
            {
                // Deleting the folder forces the restore to recreate it before copying.
                Directory.Delete(Path.Combine(h.Share, "archives/hq/alice/Archives/Browser"), true);
                Open(h).Select("Browser/Mozilla Firefox");
                // The third context entry is the restore submenu, and its first item is the single
                // backup.
                ContextMenu menu = h.ShowContextMenu(shown => shown.MenuItems[2].MenuItems[0].PerformClick());
                Assert.Equal(new[] { "Edit profile archive", "Reset profile archive", "Restore profile archive", "Show profile archive in Windows Explorer" }, Texts(menu));
                Assert.Equal("Successfully restored settings.", h.Messages[1]);
                Assert.True(File.Exists(Path.Combine(h.Share, "archives/hq/alice/Archives/Browser/Firefox-Win10.zip")));
            });
        }

        [Fact]
        public void OwnershipWorkaroundMovesFilesAndNeedsAnArchive()
        {
            Harness.Run(h =>
            {
                // With the workaround on, reset moves the archive onto its .flag name, so the flag
                // holds the old archive bytes.
                Settings.Default.OwnershipWorkaroundManaged = true;
                Open(h).Select("Office/Microsoft Word");
                byte[] old = File.ReadAllBytes(Path.Combine(h.Share, WORD_ARCHIVE));
                h.Call("OnResetButtonClick", null, EventArgs.Empty);
                Assert.Equal(old, File.ReadAllBytes(Path.Combine(h.Share, WORD_ARCHIVE + ".flag")));
                h.Select("Office/Microsoft Word");
                // The archive is gone after the reset, so this restore is refused with the message
                // at index 3, after its own prompt at index 2.
                h.Call("PerformProfileArchiveRestore", Path.Combine(h.Share, DECEMBER_BACKUP));
                Assert.Contains("Restoring from a profile archive backup is only possible if the profile archive itself exists.", h.Messages[3]);
                File.WriteAllText(Path.Combine(h.Share, WORD_ARCHIVE), "current");
                h.Select("Office/Microsoft Word");
                // Once an archive exists, restore moves the backup into place, which deletes it
                // from the backups tree. The current archive is moved onto the flag name.
                h.Call("PerformProfileArchiveRestore", Path.Combine(h.Share, DECEMBER_BACKUP));
                Assert.False(File.Exists(Path.Combine(h.Share, DECEMBER_BACKUP)));
                Assert.Equal("current", File.ReadAllText(Path.Combine(h.Share, WORD_ARCHIVE + ".flag")));
            });
        }

        [Fact]
        public void AnsweringNoChangesNothing()
        {
            Harness.Run(h =>
            {
                Open(h).Select("Office/Microsoft Word");
                // Both prompts are answered No, so only those two prompts are recorded and neither
                // the archive nor the flag changes.
                h.Answer = DialogResult.No;
                h.Call("OnResetButtonClick", null, EventArgs.Empty);
                h.Call("PerformProfileArchiveRestore", Path.Combine(h.Share, DECEMBER_BACKUP));
                Assert.Equal(2, h.Messages.Count);
                Assert.True(File.Exists(Path.Combine(h.Share, WORD_ARCHIVE)));
                Assert.False(File.Exists(Path.Combine(h.Share, WORD_ARCHIVE + ".flag")));
            });
        }

        [Fact]
        public void BackupTimestampsParseWithOrWithoutATime()
        {
            // The method's second parameter is an out value, which Invoke writes back into
            // arguments[1].
            MethodInfo parse = typeof(MainForm).GetMethod("GetStringFromDateTime", BindingFlags.NonPublic | BindingFlags.Static);
            object[] arguments = { "2026-12-01 170000", null };
            // Skipping the long date and its trailing space leaves the time part.
            Assert.Equal(new DateTime(2026, 12, 1, 17, 0, 0).ToLongTimeString(), ((string)parse.Invoke(null, arguments)).Substring(new DateTime(2026, 12, 1).ToLongDateString().Length + 1));
            arguments = new object[] { "2026-12-01 999999", null };
            // The invalid time "999999" still yields the date alone.
            Assert.Equal(new DateTime(2026, 12, 1).ToLongDateString(), parse.Invoke(null, arguments));
            arguments = new object[] { "2026-13-01 170000", null };
            // Month 13 fails to parse, so the method returns null and sets the out value to true.
            Assert.Null(parse.Invoke(null, arguments));
            Assert.True((bool)arguments[1]);
        }

        /// <summary>
        /// Returns the harness so a test can chain Select on it.
        /// </summary>
        private static Harness Open(Harness h)
        {
            h.Open();
            h.Search("alice");
            h.SelectUser("alice");
            return h;
        }

        private static string[] Texts(Menu menu)
        {
            string[] texts = new string[menu.MenuItems.Count];
            for (int i = 0; i < texts.Length; i++)
            {
                texts[i] = menu.MenuItems[i].Text;
            }

            return texts;
        }
    }
}
