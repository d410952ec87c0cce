using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Microsoft.Win32;
using Xunit;

// Mono's registry loses values when two threads of a process save at once, so the tests run one
// at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace YouTubeDownloader.Tests
{
    [CollectionDefinition("VideoSites")]
    public class VideoSitesCollection : ICollectionFixture<VideoSitesFixture>
    {
    }

    /// <summary>
    /// Starts the video sites stand-in on a free port with its own media folder, and points the
    /// default proxy at it. Dispose stops it and deletes the folders and the registry entries of
    /// the downloads it made.
    /// </summary>
    public class VideoSitesFixture : IDisposable
    {
        public readonly int Port;
        public readonly string MediaFolder;
        readonly string sRoot = Path.Combine(Path.GetTempPath(), "VideoSitesTest" + Guid.NewGuid().ToString("N"));
        readonly List<string> oIds = new List<string>();
        readonly VideoSites.VideoSites oSites;
        readonly Random oRandom = new Random();

        public VideoSitesFixture()
        {
            MediaFolder = Path.Combine(sRoot, "media");
            Directory.CreateDirectory(MediaFolder);
            TcpListener oFree = new TcpListener(IPAddress.Loopback, 0);
            oFree.Start();
            Port = ((IPEndPoint)oFree.LocalEndpoint).Port;
            oFree.Stop();
            oSites = new VideoSites.VideoSites(Port, MediaFolder);
            oSites.Start();
            WebRequest.DefaultWebProxy = new WebProxy("127.0.0.1", Port);
            // The parsers leave some responses open, and every request goes through the one proxy.
            ServicePointManager.DefaultConnectionLimit = 100;
        }

        /// <summary>
        /// Writes a media file of random bytes for the id and quality, and returns its path.
        /// </summary>
        public string Media(string sId, string sQuality, int iSize = 20000)
        {
            byte[] bData = new byte[iSize];
            oRandom.NextBytes(bData);
            string sPath = Path.Combine(MediaFolder, sId + "_" + sQuality + ".mp4");
            File.WriteAllBytes(sPath, bData);
            return sPath;
        }

        /// <summary>
        /// Notes an Id whose registry entry Dispose deletes.
        /// </summary>
        public void Track(string sId)
        {
            lock (oIds)
            {
                oIds.Add(sId);
            }
        }

        /// <summary>
        /// A new downloader for the URL with its own Id and download folder.
        /// </summary>
        public VideoDownloader Downloader(string sUrl, string sQuality, string sLocation = null)
        {
            VideoDownloader oDownloader = new VideoDownloader();
            oDownloader.Id = "test" + Guid.NewGuid().ToString("N");
            Track(oDownloader.Id);
            oDownloader.Videourl = sUrl;
            oDownloader.Quality = sQuality;
            oDownloader.Location = sLocation ?? Directory.CreateDirectory(Path.Combine(sRoot, Guid.NewGuid().ToString("N"))).FullName;
            return oDownloader;
        }

        /// <summary>
        /// Calls DownloadVideo and waits for Complete, Cancelled or DownloadError, then for the
        /// downloader's thread, which saves the entry after the event; returns the event's name.
        /// </summary>
        public string Run(VideoDownloader oDownloader)
        {
            string sOutcome = "timeout";
            Thread oWorker = null;
            ManualResetEvent oDone = new ManualResetEvent(false);
            Action<string> oFinish = sEvent =>
            {
                sOutcome = sEvent;
                oWorker = Thread.CurrentThread;
                oDone.Set();
            };
            oDownloader.Complete += (s, e) => oFinish("Complete");
            oDownloader.Cancelled += (s, e) => oFinish("Cancelled");
            oDownloader.DownloadError += (s, e) => oFinish("DownloadError");
            oDownloader.DownloadVideo();
            oDone.WaitOne(30000);
            oWorker?.Join(30000);
            return sOutcome;
        }

        public void Dispose()
        {
            oSites.Stop();
            using (RegistryKey oKey = Registry.CurrentUser.OpenSubKey(Program.sRegistryLocation + "\\DownloadList", true))
            {
                foreach (string sId in oIds)
                {
                    oKey?.DeleteValue(sId, false);
                }
            }
            Directory.Delete(sRoot, true);
        }
    }
}
