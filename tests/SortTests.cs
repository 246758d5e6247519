/*
 * Tests sorting in alice's archive list by clicking column headers through the click handler. The
 * first click on a column sorts ascending, and a second click on the same column reverses it. Also
 * tests ConfigNameComparer ordering on a plain list of titles.
 */
using Dorbefen.FlexProfiles.ManagementConsole;
using System.Collections.Generic;
using System.Windows.Forms;
using Xunit;

namespace EvteToSupport.Tests
{
    public class SortTests
    {
        [Fact]
        public void ColumnClicksSortByTitleSizeAndOs()
        {
            Harness.Run(h =>
            {
                h.Open();
                h.Search("alice");
                h.SelectUser("alice");
                // Before any click, rows are ordered by title, from Notepad down to Microsoft Word
                // last.
                Assert.Equal("Notepad", Column(h, 0)[0]);
                Assert.Equal("Office/Microsoft Word", Column(h, 0)[5]);
                h.Call("OnFileListColumnClick", h.Files, new ColumnClickEventArgs(1));
                // Sorting ascending puts the row with no size first.
                Assert.Equal(new[] { "", "1 KB", "1 KB", "1 KB", "10 KB", "13 KB" }, Column(h, 1));
                // A second click on the same column reverses the order, with the empty size last.
                h.Call("OnFileListColumnClick", h.Files, new ColumnClickEventArgs(1));
                Assert.Equal(new[] { "13 KB", "10 KB", "1 KB", "1 KB", "1 KB", "" }, Column(h, 1));
                h.Call("OnFileListColumnClick", h.Files, new ColumnClickEventArgs(3));
                Assert.Equal(new[] { "", "", "", "", "Win10", "Win11" }, Column(h, 3));
                // Clicking a different column starts again at ascending.
                Assert.Equal(SortOrder.Ascending, ((ColumnComparer)h.Files.ListViewItemSorter).Sorting);
            });
        }

        [Fact]
        public void ConfigNamesSortFolderByFolderThenByName()
        {
            List<string> titles = new List<string> { "Office/Word", "Office Tools/Access", "Zip", "Office/Excel", "Office/Templates/Normal" };
            // Names without a folder come first. Within a folder its own entries precede its
            // subfolders, so Office/Word comes before Office/Templates/Normal, and folder "Office"
            // comes before "Office Tools".
            titles.Sort(ConfigNameComparer.Compare);
            Assert.Equal(new[] { "Zip", "Office/Excel", "Office/Word", "Office/Templates/Normal", "Office Tools/Access" }, titles);
        }

        /// <summary>
        /// Returns one column's text for each row, in the order the list view shows them.
        /// </summary>
        private static string[] Column(Harness h, int column)
        {
            List<string> texts = new List<string>();
            foreach (ListViewItem item in h.Files.Items)
            {
                texts.Add(item.SubItems[column].Text);
            }

            return texts.ToArray();
        }
    }
}
