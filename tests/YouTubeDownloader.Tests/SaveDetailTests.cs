/*
 * Fills every field of a downloader, saves it with SaveDetail and loads it back through
 * Program.LoadEntry to check that each value comes back unchanged. The Id is tracked with the
 * fixture before saving, so the entry is deleted when the collection ends.
 */
using System;
using Xunit;

namespace YouTubeDownloader.Tests
{
    [Collection("VideoSites")]
    public class SaveDetailTests
    {
        readonly VideoSitesFixture oSites;

        public SaveDetailTests(VideoSitesFixture oFixture)
        {
            oSites = oFixture;
        }

        [Fact]
        public void SavedEntry_ReadBackAsHistoryReadsIt_HasItsFields()
        {
            // Prefixing "test" to a 32-hex Guid gives an Id unique to this run, so the load cannot
            // pick up another test's entry.
            string sId = "test" + Guid.NewGuid().ToString("N");
            oSites.Track(sId);
            VideoDownloader oSaved = new VideoDownloader();
            oSaved.Id = sId;
            // The URL query, angle brackets, ampersands and quotes check that characters special
            // to markup and URLs come back unchanged.
            oSaved.Videourl = "http://www.youtube.com/watch?v=abc&list=<x>";
            oSaved.Quality = "hd720";
            oSaved.VideoTitle = "Title with <, & and \"quotes\"";
            oSaved.Location = "/tmp/videos";
            // Both names get the same path, but each is asserted on its own, so a dropped or
            // swapped field still fails.
            oSaved.FileName = oSaved.DownloadFileName = "/tmp/videos/Title_hd720.mp4";
            oSaved.DownloadUrl = "http://host/stream?id=1&quality=hd720";
            oSaved.Status = "Done";
            oSaved.Progress = 100;
            oSaved.DownloadState = VideoDownloader.enumDownloadState.Completed;
            oSaved.SaveDetail();

            VideoDownloader oLoaded = Program.LoadEntry(sId);

            Assert.Equal(sId, oLoaded.Id);
            Assert.Equal(oSaved.Videourl, oLoaded.Videourl);
            Assert.Equal("hd720", oLoaded.Quality);
            Assert.Equal(oSaved.VideoTitle, oLoaded.VideoTitle);
            Assert.Equal("/tmp/videos", oLoaded.Location);
            Assert.Equal(oSaved.FileName, oLoaded.FileName);
            Assert.Equal(oSaved.DownloadFileName, oLoaded.DownloadFileName);
            Assert.Equal(oSaved.DownloadUrl, oLoaded.DownloadUrl);
            Assert.Equal("Done", oLoaded.Status);
            Assert.Equal(100, oLoaded.Progress);
            Assert.Equal(VideoDownloader.enumDownloadState.Completed, oLoaded.DownloadState);
            // A completed entry is saved with History set.
            Assert.True(oLoaded.History);
        }
    }
}
