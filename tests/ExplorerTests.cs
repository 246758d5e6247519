/*
 * Checks the context menu's show-in-explorer entry. One test runs it against a stub explorer put
 * first on PATH, which writes the path it was given to the file named by EXPLORER_REPORT. The
 * other test checks when the entry is enabled and when the AllowExploreManaged setting removes it.
 */
using Dorbefen.FlexProfiles.Support.Properties;
using System;
using System.IO;
using System.Threading;
using Xunit;

namespace EvteToSupport.Tests
{
    public class ExplorerTests
    {
        [Fact]
        public void ShowInExplorerStartsExplorerSelectingTheArchive()
        {
            Harness.Run(h =>
            {
                string report = Path.Combine(h.Root, "explorer.txt");
                Environment.SetEnvironmentVariable("EXPLORER_REPORT", report);
                Environment.SetEnvironmentVariable("PATH", Path.Combine(Harness.Repository, "stubs", "explorer") + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
                h.Open();
                h.Search("alice");
                h.SelectUser("alice");
                h.Select("Office/Microsoft Word");
                h.Call("OnShowItemClick", null, EventArgs.Empty);
                // The program is started as a separate process, so the test polls for the report
                // for at most 100 × 50 ms, which is 5 seconds.
                for (int i = 0; i < 100 && !File.Exists(report); i++)
                {
                    Thread.Sleep(50);
                }

                Assert.Equal(Path.Combine(h.Share, "archives/hq/alice/Archives/Office/Word.zip") + "\n", File.ReadAllText(report));
            });
        }
    
        [Fact]
        public void ShowEntryNeedsOneExistingArchiveAndTheSetting()
        {
            Harness.Run(h =>
            {
                h.Open();
                h.Search("alice");
                h.SelectUser("alice");
                h.Select("Office/Microsoft Outlook");
                // Index 3 is the show entry. Outlook has only a backup archive, and selecting two
                // rows gives no single archive, so the entry is disabled in both cases.
                Assert.False(h.ShowContextMenu().MenuItems[3].Enabled);
                h.Select("Office/Microsoft Word", "Notepad");
                Assert.False(h.ShowContextMenu().MenuItems[3].Enabled);
                Settings.Default.AllowExploreManaged = false;
                h.Select("Office/Microsoft Word");
                // With the setting off, the entry is left out, leaving three items.
                Assert.Equal(3, h.ShowContextMenu().MenuItems.Count);
            });
        }
    }
}
