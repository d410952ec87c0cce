using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Microsoft.Win32;

namespace YouTubeDownloader.Tests
{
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
        /// A new downloader for the URL with its own Id and download folder.
        /// </summary>
        public VideoDownloader Downloader(string sUrl, string sQuality, string sLocation = null)
        {
            VideoDownloader oDownloader = new VideoDownloader();
            oDownloader.Id = "test" + Guid.NewGuid().ToString("N");
            lock (oIds)
            {
                oIds.Add(oDownloader.Id);
            }
            oDownloader.Videourl = sUrl;
            oDownloader.Quality = sQuality;
            oDownloader.Location = sLocation ?? Directory.CreateDirectory(Path.Combine(sRoot, Guid.NewGuid().ToString("N"))).FullName;
            return oDownloader;
        }

        /// <summary>
        /// Calls DownloadVideo and waits for Complete, Cancelled or DownloadError; returns its name.
        /// </summary>
        public string Run(VideoDownloader oDownloader)
        {
            string sOutcome = "timeout";
            ManualResetEvent oDone = new ManualResetEvent(false);
            oDownloader.Complete += (s, e) => { sOutcome = "Complete"; oDone.Set(); };
            oDownloader.Cancelled += (s, e) => { sOutcome = "Cancelled"; oDone.Set(); };
            oDownloader.DownloadError += (s, e) => { sOutcome = "DownloadError"; oDone.Set(); };
            oDownloader.DownloadVideo();
            oDone.WaitOne(30000);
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
