/*
 * Tests the user search of the main window against the stub share. The search lists user folders,
 * matches regardless of case, and filters by the label combo. A user found under two archive paths
 * is listed once and reports it when selected. The search box rejects a path separator, and
 * archive path settings without the placeholder or with a missing root each give one message.
 * PathHelperTests checks wildcard folder matching on a temporary folder and that splitting and
 * recombining a path gives it back.
 */
using Dorbefen.FlexProfiles.ManagementConsole;
using Dorbefen.FlexProfiles.Support.Properties;
using System.Collections;
using System.ComponentModel;
using System.IO;
using System.Windows.Forms;
using Xunit;

namespace EvteToSupport.Tests
{
    public class SearchTests
    {
        [Fact]
        public void SearchListsMatchingUsersOfTheChosenLabel()
        {
            Harness.Run(h =>
            {
                h.Open();
                // With "<ALL>" as the label, an empty search lists every user folder under all
                // archive paths.
                h.Search("");
                Assert.Equal(new[] { "alice", "bob", "carol", "erin" }, h.Users());
                h.Search("AL");
                // "AL" differs in case from "alice" and still matches it.
                Assert.Equal(new[] { "alice" }, h.Users());
                h.Get<ComboBox>("LabelCombo").SelectedItem = "Branch";
                // Changing the label reruns the search with the current text, and no Branch user
                // matches "AL".
                Assert.Empty(h.Users());
                h.Search("");
                Assert.Equal(new[] { "carol", "erin" }, h.Users());
                // None of these searches shows a message.
                Assert.Empty(h.Messages);
            });
        }

        [Fact]
        public void UserUnderTwoArchivePathsIsListedOnceAndGivesItsMessage()
        {
            Harness.Run(h =>
            {
                h.Open();
                h.Search("carol");
                Assert.Equal(new[] { "carol" }, h.Users());
                h.SelectUser("carol");
                // Carol's folder exists under both paths, so selecting her shows exactly one
                // message and loads no archives.
                Assert.Contains("Folder 'carol' exists in multiple profile archive paths", Assert.Single(h.Messages));
                Assert.Equal(0, h.Files.Items.Count);
            });
        }

        [Fact]
        public void SeparatorInTheUserBoxIsRejected()
        {
            Harness.Run(h =>
            {
                h.Open();
                TextBox box = h.Get<TextBox>("FolderSearchBox");
                box.Text = "a/b";
                CancelEventArgs validating = new CancelEventArgs();
                // The validating handler is called with the box itself so that ErrorProvider
                // attaches the error text to it.
                h.Call("OnFolderSearchBoxValidating", box, validating);
                Assert.True(validating.Cancel);
                Assert.Equal("Name contains invalid characters", h.Get<ErrorProvider>("ErrorProvider").GetError(box));
            });
        }

        [Fact]
        public void ArchivePathWithoutPlaceholderOrRootGivesItsMessage()
        {
            Harness.Run(h =>
            {
                h.Open();
                // A path without the %USERNAME% segment reports the missing placeholder.
                Settings.Default.ProfileArchivePath = new Hashtable { ["stubs/share/archives/hq"] = "HQ" };
                h.Search("");
                // With the placeholder present, the part before it must exist, and the message
                // names that part.
                Settings.Default.ProfileArchivePath = new Hashtable { ["stubs/share/missing/%USERNAME%"] = "HQ" };
                h.Search("");
                // Each bad setting gives exactly one message.
                Assert.Equal(2, h.Messages.Count);
                Assert.Contains("('%USERNAME%' placeholder is missing)", h.Messages[0]);
                Assert.Contains("(folder 'stubs/share/missing' does not exist)", h.Messages[1]);
            });
        }
    }

    public class PathHelperTests
    {
        [Fact]
        public void WildcardsMatchWholeNamesInAnyCase()
        {
            // A random folder under the temp path keeps runs apart, and the finally block removes
            // it.
            string root = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            foreach (string name in new[] { "al", "Alice", "alfred", "bob" })
            {
                Directory.CreateDirectory(Path.Combine(root, name));
            }

            try
            {
                // "A*" matches all three names starting with a or A, whatever their case, and
                // leaves bob out.
                Assert.Equal(new[] { "al", "alfred", "Alice" }, Names(PathHelper.GetMatchingFolders(Path.Combine(root, "A*"))));
                // Each ? stands for exactly one character, so only the five-letter Alice matches.
                Assert.Equal(new[] { "Alice" }, Names(PathHelper.GetMatchingFolders(Path.Combine(root, "?LIC?"))));
                // Without wildcards the whole name must match, so "lic" finds nothing inside
                // "Alice".
                Assert.Empty(Names(PathHelper.GetMatchingFolders(Path.Combine(root, "lic"))));
                // A missing parent folder yields an empty result instead of an exception.
                Assert.Empty(Names(PathHelper.GetMatchingFolders(Path.Combine(root, "missing", "*"))));
                Assert.False(PathHelper.FileMatchingPatternExists(null));
            }
            finally
            {
                Directory.Delete(root, true);
            }
        }

        [Fact]
        public void SplitAndCombineRoundTripWithTheRootFirst()
        {
            string absolute = Path.Combine(Path.GetTempPath(), "share", "alice", "Office");
            string[] segments = PathHelper.SplitPath(absolute);
            // For an absolute path the first segment is the root, and CombinePath restores the
            // full path from it.
            Assert.Equal(Path.GetPathRoot(absolute), segments[0]);
            Assert.Equal(absolute, PathHelper.CombinePath(segments));
            string relative = Path.Combine("share", "%USERNAME%", "Archives");
            // A relative path has no root segment, and the placeholder stays as an ordinary
            // segment.
            Assert.Equal(new[] { "share", "%USERNAME%", "Archives" }, PathHelper.SplitPath(relative));
            Assert.Equal(relative, PathHelper.CombinePath(PathHelper.SplitPath(relative)));
        }

        private static string[] Names(System.Collections.Generic.IEnumerable<string> paths)
        {
            System.Collections.Generic.List<string> names = new System.Collections.Generic.List<string>();
            foreach (string path in paths)
            {
                names.Add(Path.GetFileName(path));
            }

            // Sorting ignoring case makes the comparison independent of the order in which the
            // folders are returned.
            names.Sort(System.StringComparer.OrdinalIgnoreCase);
            return names.ToArray();
        }
    }
}
