/*
 * Runs VideoDownloader end to end against the VideoSites fixture. Each test puts media files in
 * place with Media, builds a downloader with Downloader, and passes it to Run. The string that Run
 * returns is then compared with the event names Complete, Cancelled and DownloadError. Each test
 * then checks the saved file name, the file's bytes, or the final DownloadState.
 */
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Net;
using Xunit;

namespace YouTubeDownloader.Tests
{
    /// <summary>
    /// xUnit gives every class in the "VideoSites" collection the same VideoSitesFixture and never
    /// runs them in parallel with each other, which matters because
    /// UseProxy_CarriesTheDownloadWithoutADefaultProxy swaps the process-wide
    /// WebRequest.DefaultWebProxy.
    /// </summary>
    [Collection("VideoSites")]
    public class DownloadTests
    {
        readonly VideoSitesFixture oSites;

        public DownloadTests(VideoSitesFixture oFixture)
        {
            oSites = oFixture;
        }

        /// <summary>
        /// Each row fills one site's URL format with the id. The youtu.be row only works through
        /// the stub's redirect to a watch page. The Vimeo id is numeric because the stub's config
        /// writes it unquoted. The title equals the id because the stub titles every video by its
        /// id.
        /// </summary>
        [Theory]
        [InlineData("http://www.youtube.com/watch?v={0}", "ytwatch", "ytwatch", "hd720")]
        [InlineData("http://www.youtube.com/embed/{0}", "ytembed", "ytembed", "medium")]
        [InlineData("http://www.youtube.com/v/{0}", "ytflash", "ytflash", "small")]
        [InlineData("http://youtu.be/{0}", "ytshort", "ytshort", "large")]
        [InlineData("http://www.bing.com/videos/watch/video/{0}", "bingvideo", "bingvideo", "medium")]
        [InlineData("http://vimeo.com/{0}", "4242", "4242", "hd720")]
        [InlineData("http://www.dailymotion.com/video/{0}", "dmvideo", "dmvideo", "small")]
        [InlineData("http://www.metacafe.com/watch/{0}/", "mcvideo", "mcvideo", "hd720")]
        [InlineData("http://www.metacafe.com/watch/yt-{0}/", "mcyt", "mcyt", "large")]
        [InlineData("http://www.facebook.com/video/video.php?v={0}", "fbvideo", "fbvideo", "medium")]
        public void EachSite_SavesTheMediaFile(string sUrlFormat, string sId, string sTitle, string sQuality)
        {
            Dictionary<string, string> oMedia = new Dictionary<string, string>();
            // iSize is raised before each call, so hd1080 gets 11000, hd720 12000 and so on up to
            // 15000 for small. That gives each quality a different value, so the final byte
            // comparison can tell which stream was saved.
            int iSize = 10000;
            foreach (string sFileQuality in new[] { "hd1080", "hd720", "large", "medium", "small" })
            {
                oMedia[sFileQuality] = oSites.Media(sId, sFileQuality, iSize += 1000);
            }
            VideoDownloader oDownloader = oSites.Downloader(string.Format(sUrlFormat, sId), sQuality);

            Assert.Equal("Complete", oSites.Run(oDownloader));

            // The downloader names the file title_quality.mp4 inside Location.
            string sExpected = Path.Combine(oDownloader.Location, sTitle + "_" + sQuality + ".mp4");
            Assert.Equal(sExpected, oDownloader.FileName);
            Assert.Equal(File.ReadAllBytes(oMedia[sQuality]), File.ReadAllBytes(sExpected));
        }

        [Fact]
        public void BestAvailable_TakesTheHighestRow()
        {
            string sHigh = oSites.Media("best", "hd720");
            oSites.Media("best", "medium");
            VideoDownloader oDownloader = oSites.Downloader("http://www.youtube.com/watch?v=best", "Best Available");

            Assert.Equal("Complete", oSites.Run(oDownloader));

            // "Best Available" loses its space in the file name. The content must equal hd720, the
            // first and highest stream the stub lists for this id.
            Assert.Equal(File.ReadAllBytes(sHigh), File.ReadAllBytes(Path.Combine(oDownloader.Location, "best_BestAvailable.mp4")));
        }

        [Fact]
        public void MissingQuality_DownloadsTheQualityTheHandlerAnswers()
        {
            oSites.Media("asked", "hd720");
            string sMedium = oSites.Media("asked", "medium");
            // No hd1080 file exists, so QualityNotAvailable fires. The handler sees "hd1080" in
            // the ref argument and changes it to "medium".
            VideoDownloader oDownloader = oSites.Downloader("http://www.youtube.com/watch?v=asked", "hd1080");
            List<string> oOffered = new List<string>();
            oDownloader.QualityNotAvailable += (object sender, DataTable oTable, ref string sSelectedQuality) =>
            {
                foreach (DataRow oRow in oTable.Rows)
                {
                    oOffered.Add((string)oRow["VideoResolution"]);
                }
                Assert.Equal("hd1080", sSelectedQuality);
                sSelectedQuality = "medium";
            };

            Assert.Equal("Complete", oSites.Run(oDownloader));

            // The rows are offered in the stub's order, highest first.
            Assert.Equal(new[] { "hd720", "medium" }, oOffered);
            Assert.Equal(File.ReadAllBytes(sMedium), File.ReadAllBytes(Path.Combine(oDownloader.Location, "asked_medium.mp4")));
        }

        [Fact]
        public void SameFileName_GetsANumber()
        {
            string sMedia = oSites.Media("twice", "hd720");
            VideoDownloader oFirst = oSites.Downloader("http://www.youtube.com/watch?v=twice", "hd720");
            Assert.Equal("Complete", oSites.Run(oFirst));
            // Passing the first run's folder makes both downloads aim at twice_hd720.mp4, so the
            // second one must get the _1 suffix.
            VideoDownloader oSecond = oSites.Downloader("http://www.youtube.com/watch?v=twice", "hd720", oFirst.Location);

            Assert.Equal("Complete", oSites.Run(oSecond));

            Assert.Equal(Path.Combine(oFirst.Location, "twice_hd720_1.mp4"), oSecond.FileName);
            Assert.Equal(File.ReadAllBytes(sMedia), File.ReadAllBytes(oSecond.FileName));
        }

        [Fact]
        public void Pause_ThenResumeOfTheSavedEntry_CompletesTheFile()
        {
            // A 300000-byte file takes more than one chunk, so pausing on the first
            // ProgressChanged leaves a partial file, checked as 1 to 299999 bytes.
            string sMedia = oSites.Media("paused", "hd720", 300000);
            VideoDownloader oDownloader = oSites.Downloader("http://www.youtube.com/watch?v=paused", "hd720");
            oDownloader.ProgressChanged += (s, e) => oDownloader.Pause = true;

            Assert.Equal("Cancelled", oSites.Run(oDownloader));
            Assert.Equal(VideoDownloader.enumDownloadState.Paused, oDownloader.DownloadState);
            Assert.InRange(new FileInfo(oDownloader.FileName).Length, 1, 299999);

            // LoadEntry reads the entry the paused run saved under its Id. With Resume set, the
            // transfer goes on in the same file and must end byte-identical to the media.
            VideoDownloader oResumed = Program.LoadEntry(oDownloader.Id);
            oResumed.Resume = true;

            Assert.Equal("Complete", oSites.Run(oResumed));
            Assert.Equal(oDownloader.FileName, oResumed.FileName);
            Assert.Equal(File.ReadAllBytes(sMedia), File.ReadAllBytes(oResumed.FileName));
        }

        [Fact]
        public void Cancel_EndsInStopped()
        {
            oSites.Media("cancelled", "hd720", 300000);
            VideoDownloader oDownloader = oSites.Downloader("http://www.youtube.com/watch?v=cancelled", "hd720");
            // Cancel also ends in the Cancelled event, but it leaves the state Stopped instead of
            // Paused.
            oDownloader.ProgressChanged += (s, e) => oDownloader.Cancel = true;

            Assert.Equal("Cancelled", oSites.Run(oDownloader));
            Assert.Equal(VideoDownloader.enumDownloadState.Stopped, oDownloader.DownloadState);
        }

        [Fact]
        public void UseProxy_CarriesTheDownloadWithoutADefaultProxy()
        {
            string sMedia = oSites.Media("proxied", "hd720");
            VideoDownloader oDownloader = oSites.Downloader("http://www.youtube.com/watch?v=proxied", "hd720");
            oDownloader.UseProxy = true;
            oDownloader.Address = "127.0.0.1";
            oDownloader.Port = oSites.Port;
            // Clearing the default proxy means only the downloader's own proxy settings, which
            // point at the stub's port, can reach the fake sites. The default is restored in
            // finally because it is shared by the whole process.
            IWebProxy oDefault = WebRequest.DefaultWebProxy;
            WebRequest.DefaultWebProxy = null;
            try
            {
                Assert.Equal("Complete", oSites.Run(oDownloader));
            }
            finally
            {
                WebRequest.DefaultWebProxy = oDefault;
            }
            Assert.Equal(File.ReadAllBytes(sMedia), File.ReadAllBytes(oDownloader.FileName));
        }

        [Fact]
        public void UnknownId_EndsInDownloadError()
        {
            // No media file exists for this id, so the stub answers 404, and the run ends in
            // DownloadError with the state ErrorOccured.
            VideoDownloader oDownloader = oSites.Downloader("http://www.youtube.com/watch?v=nosuchvideo", "hd720");

            Assert.Equal("DownloadError", oSites.Run(oDownloader));
            Assert.Equal(VideoDownloader.enumDownloadState.ErrorOccured, oDownloader.DownloadState);
        }
    }
}
