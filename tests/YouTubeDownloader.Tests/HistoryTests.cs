/*
 * Checks that finished and removed downloads come back whole from their saved entries and show up
 * correctly in the history window. It uses the shared VideoSites fixture for media files,
 * downloaders and cleanup. Completed runs a real download to the Complete event, so each test
 * starts from a finished, saved entry. Grid reads the window's private gvDownloadList through
 * reflection, so rows can be read and selected without user input.
 */
using System;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace YouTubeDownloader.Tests
{
    [Collection("VideoSites")]
    public class HistoryTests
    {
        /// <summary>
        /// Shared by the whole collection; every downloader it hands out has its Id tracked, so
        /// Dispose deletes those saved entries at the end.
        /// </summary>
        readonly VideoSitesFixture oSites;

        public HistoryTests(VideoSitesFixture oFixture)
        {
            oSites = oFixture;
        }

        /// <summary>
        /// Writes a 3145728-byte hd720 file for sId, downloads it through the fixture and fails
        /// unless Complete fired, so the caller gets a downloader whose entry is already saved.
        /// </summary>
        VideoDownloader Completed(string sId)
        {
            oSites.Media(sId, "hd720", 3145728);
            VideoDownloader oDownloader = oSites.Downloader("http://www.youtube.com/watch?v=" + sId, "hd720");
            Assert.Equal("Complete", oSites.Run(oDownloader));
            return oDownloader;
        }

        static DataGridView Grid(frmHistory oForm)
        {
            // GetField returns null if the field is renamed or removed, so this line would then
            // throw NullReferenceException.
            return (DataGridView)typeof(frmHistory).GetField("gvDownloadList", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(oForm);
        }

        [Fact]
        public void EntryWithEmptyStatusAndLocation_LoadsBackWhole()
        {
            VideoDownloader oSaved = Completed("emptyfields");
            // Blanking Location and saving again checks that empty strings survive the round trip
            // instead of being dropped or read back as null.
            oSaved.Location = string.Empty;
            oSaved.SaveDetail();

            VideoDownloader oLoaded = Program.LoadEntry(oSaved.Id);

            Assert.Equal(string.Empty, oLoaded.Status);
            Assert.Equal(string.Empty, oLoaded.Location);
            Assert.Equal(100, oLoaded.Progress);
            Assert.Equal(3145728, oLoaded.FileSize);
            Assert.True(oLoaded.History);
        }

        [Fact]
        public void HistoryWindow_ListsTheEntriesWithHistory()
        {
            VideoDownloader oCompleted = Completed("listed");
            // The state is set by hand, with no download run, and Remove is then called; the
            // window is expected to list this entry with the status Paused.
            VideoDownloader oDownloading = oSites.Downloader("http://www.youtube.com/watch?v=stillgoing", "medium");
            oDownloading.DownloadState = VideoDownloader.enumDownloadState.Downloading;
            oDownloading.Remove();
            VideoDownloader oActive = oSites.Downloader("http://www.youtube.com/watch?v=notlisted", "small");
            // A fresh downloader that is saved but never run or removed; the loop below asserts
            // the window leaves it out.
            oActive.SaveDetail();

            using (frmHistory oForm = new frmHistory())
            {
                DataGridView gvList = Grid(oForm);
                DataGridViewRow oListed = null;
                DataGridViewRow oPaused = null;
                // Entries from other tests may also be listed, so rows are matched by Id rather
                // than position; if a wanted row is absent its variable stays null and the asserts
                // below throw.
                foreach (DataGridViewRow oRow in gvList.Rows)
                {
                    string sId = (string)oRow.Cells["Id"].Value;
                    Assert.NotEqual(oActive.Id, sId);
                    oListed = sId == oCompleted.Id ? oRow : oListed;
                    oPaused = sId == oDownloading.Id ? oRow : oPaused;
                }

                Assert.Equal("listed", oListed.Cells["VideoTitle"].Value);
                Assert.Equal("hd720", oListed.Cells["Quality"].Value);
                // 3145728 bytes is 3 × 1024 × 1024, so the size column is expected to read "3 MB".
                Assert.Equal("3 MB", oListed.Cells["nSize"].Value);
                Assert.Equal(oCompleted.FileName, oListed.Cells["FileName"].Value);
                Assert.Equal("Paused", oPaused.Cells["Status"].Value);
            }
        }

        [Fact]
        public void OpenFolder_OfADeletedFolder_LeavesTheWindowOpen()
        {
            VideoDownloader oCompleted = Completed("movedaway");
            // Deleting the download folder leaves the saved entry pointing at a folder that no
            // longer exists.
            Directory.Delete(oCompleted.Location, true);

            using (frmHistory oForm = new frmHistory())
            {
                DataGridView gvList = Grid(oForm);
                gvList.ClearSelection();
                foreach (DataGridViewRow oRow in gvList.Rows)
                {
                    // Selects only this entry's row, so the handler acts on it; the assert below
                    // confirms the selection took.
                    oRow.Selected = (string)oRow.Cells["Id"].Value == oCompleted.Id;
                }
                Assert.Equal(oCompleted.Id, gvList.SelectedRows[0].Cells["Id"].Value);

                // The handler is invoked directly with a null sender, and any exception it throws
                // comes back as TargetInvocationException and fails the test, so it must handle
                // the missing folder quietly.
                typeof(frmHistory).GetMethod("btnOpenFolder_Click", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(oForm, new object[] { null, EventArgs.Empty });
            }
        }
    }
}
