using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace Dorbefen.FlexProfiles.SelfSupport.Model
{
    // A working copy of a profile archive that the user edits and saves back.
    public class ProfileArchive : IDisposable
    {
        private readonly string archive;

        /// <summary>
        /// A fresh random name for each instance; the folder is not created until Expand.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), "ProfileArchive-" + Path.GetRandomFileName());

        public ProfileArchive(string archive)
        {
            this.archive = archive;
        }

        // Unpacks the working copy; false, with the reason shown, when it cannot.
        public bool Expand()
        {
            try
            {
                // Whatever the extraction leaves behind, even after a failure, is removed by
                // Dispose.
                FlexZip.Extract(archive, folder);
                return true;
            }
            catch (Exception e)
            {
                MessageBox.Show(string.Format("Failed to expand profile archive.{0}{1}", Environment.NewLine, e.Message), "Edit profile archive", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                return false;
            }
        }

        // True when the user saves the changes.
        public bool Edit()
        {
            using (Editor editor = new Editor(folder))
            {
                return editor.ShowDialog() == DialogResult.OK;
            }
        }

        /// <summary>
        /// Packs whatever the working folder holds, so it can be called even when Edit was
        /// cancelled.
        /// </summary>
        public void Save(string archive) => FlexZip.Create(folder, archive);

        public void Dispose()
        {
            if (Directory.Exists(folder))
            {
                // Removes subfolders too, and throws if a file in it is still open.
                Directory.Delete(folder, true);
            }
        }

        // The archive's files listed, the chosen one's text editable; OK writes the changed files.
        private sealed class Editor : Form
        {
            private readonly string folder;

            private readonly ListBox files = new ListBox { Dock = DockStyle.Left, Width = 220, Sorted = true };

            private readonly TextBox text = new TextBox { Dock = DockStyle.Fill, Multiline = true, ScrollBars = ScrollBars.Both, WordWrap = false };

            private readonly Dictionary<string, string> changes = new Dictionary<string, string>();

            private string shown;

            public Editor(string folder)
            {
                this.folder = folder;
                foreach (string file in Directory.GetFiles(folder, "*", SearchOption.AllDirectories))
                {
                    // Lists paths relative to the folder: "a\b.ini" for the file a\b.ini inside
                    // it.
                    files.Items.Add(file.Substring(folder.Length + 1));
                }

                Button ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Dock = DockStyle.Right };
                Button cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Dock = DockStyle.Right };
                Panel buttons = new Panel { Dock = DockStyle.Bottom, Height = 30 };
                buttons.Controls.AddRange(new Control[] { ok, cancel });
                // Docking runs from the last control added to the first, so text, added first,
                // fills what the list and buttons leave.
                Controls.AddRange(new Control[] { text, files, buttons });
                files.SelectedIndexChanged += (sender, e) => ShowFile((string)files.SelectedItem);
                // Runs before ShowDialog returns OK, so the files are written by the time Edit
                // returns.
                ok.Click += (sender, e) => Write();
                AcceptButton = ok;
                CancelButton = cancel;
                ClientSize = new Size(720, 420);
                StartPosition = FormStartPosition.CenterParent;
                Text = "Edit profile archive";
            }

            private void ShowFile(string file)
            {
                // Keeps the edits to the file being left before another one is shown.
                Keep();
                shown = file;
                // A file edited earlier shows its pending text, not the disk copy.
                text.Text = changes.TryGetValue(file, out string changed) ? changed : File.ReadAllText(Path.Combine(folder, file));
                // Only the user's typing after this marks the file as changed.
                text.Modified = false;
            }

            private void Keep()
            {
                // Files the user never touched are not rewritten and keep their bytes.
                if (shown != null && text.Modified)
                {
                    changes[shown] = text.Text;
                }
            }

            // Each changed file keeps the encoding it was read in.
            private void Write()
            {
                Keep();
                foreach (KeyValuePair<string, string> change in changes)
                {
                    string path = Path.Combine(folder, change.Key);
                    Encoding encoding;
                    // Peek makes the reader detect a byte order mark; a file without one is taken
                    // as UTF-8 and written back without one. A UTF-16 file with a mark stays
                    // UTF-16.
                    using (StreamReader reader = new StreamReader(path, new UTF8Encoding(false), true))
                    {
                        reader.Peek();
                        encoding = reader.CurrentEncoding;
                    }

                    File.WriteAllText(path, change.Value, encoding);
                }
            }
        }
    }
}
