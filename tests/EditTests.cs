/*
 * Opens the archive editor on alice's Word archive and checks what reaches the disk. An edit with
 * OK changes only the typed entry, Cancel leaves the bytes as they were, and a corrupt archive
 * yields one error message and no write. The Edit helper installs an OnDialog handler before
 * invoking the edit command, because the editor is modal and only the harness timer can act on it.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace EvteToSupport.Tests
{
    public class EditTests
    {
        private const string WORD_ARCHIVE = "archives/hq/alice/Archives/Office/Word.zip";

        [Fact]
        public void EditingChangesOneFileAndKeepsTheOthers()
        {
            byte[] before = Edit("Registry.reg", "changed", "OK", out string[] messages, out byte[] after);
            Assert.Empty(messages);
            using (ZipArchive old = new ZipArchive(new MemoryStream(before)))
            using (ZipArchive saved = new ZipArchive(new MemoryStream(after)))
            {
                Assert.Equal("changed", new StreamReader(saved.GetEntry("Registry.reg").Open()).ReadToEnd());
                foreach (string name in new[] { "AppData/Word/settings.xml", "Data/cache.bin" })
                {
                    Assert.Equal(Read(old.GetEntry(name)), Read(saved.GetEntry(name)));
                }
            }

            // Once the edit finishes, no ProfileArchive-* expansion folder may remain in the temp
            // directory.
            Assert.Empty(Directory.GetDirectories(Path.GetTempPath(), "ProfileArchive-*"));
        }

        [Fact]
        public void CancelLeavesTheArchiveAsItWas()
        {
            byte[] before = Edit("Registry.reg", "changed", "Cancel", out _, out byte[] after);
            Assert.Equal(before, after);
        }

        [Fact]
        public void CorruptArchiveShowsItsErrorAndSavesNothing()
        {
            // With file null, the archive is overwritten with plain text before the window opens,
            // so expansion fails. The harness answers the resulting message box, and the editor is
            // never reached.
            byte[] before = Edit(null, null, null, out string[] messages, out byte[] after);
            Assert.StartsWith("Failed to expand profile archive.", Assert.Single(messages));
            Assert.Equal(before, after);
        }

        // Edits alice's Word archive (made corrupt when file is null): looks at the binary Data/cache.bin,
        // types text into file (typing marks the box modified) and presses the named button.
        private static byte[] Edit(string file, string text, string button, out string[] messages, out byte[] after)
        {
            byte[] before = null, saved = null;
            string[] shown = null;
            Harness.Run(h =>
            {
                string archive = Path.Combine(h.Share, WORD_ARCHIVE);
                if (file == null)
                {
                    // Done before `before` is read, so the comparison is between the corrupted
                    // bytes and whatever is on disk afterwards.
                    File.WriteAllText(archive, "not a zip");
                }

                before = File.ReadAllBytes(archive);
                h.Open();
                h.Search("alice");
                h.SelectUser("alice");
                h.Select("Office/Microsoft Word");
                // The handler first selects the binary Data/cache.bin and then switches to the
                // target file. The typed text must therefore belong to the file chosen last.
                // Setting Modified marks the box as edited, since assigning Text in code does not.
                h.OnDialog = editor =>
                {
                    ListBox files = editor.Controls.OfType<ListBox>().Single();
                    files.SelectedItem = "Data/cache.bin";
                    files.SelectedItem = file;
                    TextBox box = editor.Controls.OfType<TextBox>().Single();
                    box.Text = text;
                    box.Modified = true;
                    editor.Controls.OfType<Panel>().Single().Controls.OfType<Button>().Single(b => b.Text == button).PerformClick();
                };
                h.Call("OnEditItemClick", null, EventArgs.Empty);
                // Read after OnEditItemClick returns; the modal editor has closed by then, so any
                // save has already happened.
                saved = File.ReadAllBytes(archive);
                shown = h.Messages.ToArray();
            });
            messages = shown;
            after = saved;
            return before;
        }

        /// <summary>
        /// Copies an entry's bytes, letting unchanged entries be compared byte for byte.
        /// </summary>
        private static byte[] Read(ZipArchiveEntry entry)
        {
            using (MemoryStream copy = new MemoryStream())
            {
                entry.Open().CopyTo(copy);
                return copy.ToArray();
            }
        }
    }
}
