using System;
using System.Data;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

namespace YouTubeDownloader
{
    /// <summary>
    /// Start of the program and the settings that the other classes share.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Name shown in message box captions and used for the error log folder.
        /// </summary>
        public static string sApplicationName = "YouTubeDownloader";
        /// <summary>
        /// Key under HKCU\Software where VideoDownloader saves its entries.
        /// </summary>
        public static string sRegistrySubLocation = "YouTubeDownloader";
        /// <summary>
        /// The same key seen from HKCU, as frmHistory opens it.
        /// </summary>
        public static string sRegistryLocation = "Software\\" + sRegistrySubLocation;
        public static bool DisableLogging = false;

        /// <summary>
        /// With no argument, opens the History window. "&lt;video page URL&gt; [quality] [folder]"
        /// downloads a video, "resume &lt;Id&gt;" goes on with a saved entry, and "remove &lt;Id&gt;"
        /// moves a saved entry to the History window. Returns 1 when the work fails.
        /// </summary>
        [STAThread]
        static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Application.Run(new frmHistory());
                return 0;
            }
            // The site parsers leave some page responses open, each holding a connection; behind
            // a proxy every request shares one connection pool, whose default of two would leave
            // the transfer waiting.
            ServicePointManager.DefaultConnectionLimit = 10;
            VideoDownloader oDownloader;
            if (args.Length == 2 && (args[0] == "resume" || args[0] == "remove"))
            {
                oDownloader = LoadEntry(args[1]);
                if (oDownloader == null)
                {
                    Console.WriteLine("No saved entry has the Id {0}.", args[1]);
                    return 1;
                }
                if (args[0] == "remove")
                {
                    oDownloader.Remove();
                    Console.WriteLine("{0} is in the History window now.", args[1]);
                    return 0;
                }
                oDownloader.Resume = true;
            }
            else
            {
                oDownloader = new VideoDownloader();
                oDownloader.Id = Guid.NewGuid().ToString("N");
                oDownloader.Videourl = args[0];
                oDownloader.Quality = args.Length > 1 ? args[1] : "Best Available";
                oDownloader.Location = Path.GetFullPath(args.Length > 2 ? args[2] : Environment.CurrentDirectory);
            }
            return Download(oDownloader);
        }

        /// <summary>
        /// Reads the entry saved under the Id the way frmHistory reads it, or returns null.
        /// </summary>
        internal static VideoDownloader LoadEntry(string sId)
        {
            using (RegistryKey oKey = Registry.CurrentUser.OpenSubKey(string.Format("{0}\\DownloadList", sRegistryLocation)))
            {
                byte[] bValue = oKey == null ? null : oKey.GetValue(sId) as byte[];
                if (bValue == null)
                {
                    return null;
                }
                VideoDownloader oDownloader = new VideoDownloader();
                oDownloader.LoadDetail(Encoding.Unicode.GetString(bValue));
                return oDownloader;
            }
        }

        /// <summary>
        /// Runs the download and reports it on the console until Complete, Cancelled or
        /// DownloadError. The first Ctrl+C pauses it; a second one ends the process.
        /// </summary>
        static int Download(VideoDownloader oDownloader)
        {
            ManualResetEvent oDone = new ManualResetEvent(false);
            Thread oWorker = null;
            int iLastProgress = -1;
            // The events come on the downloader's thread before it saves the final state; the
            // process ends only after that thread, so that the save is not cut off.
            Action oFinish = () =>
            {
                oWorker = Thread.CurrentThread;
                oDone.Set();
            };
            Console.CancelKeyPress += (sender, e) =>
            {
                e.Cancel = !oDownloader.Pause;
                oDownloader.Pause = true;
            };
            Console.WriteLine("Id: {0}", oDownloader.Id);
            oDownloader.DownloadStarted += (sender, sTitle, sImagePath) => Console.WriteLine("Title: {0}", sTitle);
            oDownloader.ProgressChanged += (sender, e) =>
            {
                if (e.Progress != iLastProgress)
                {
                    iLastProgress = e.Progress;
                    Console.WriteLine("{0}%", e.Progress);
                }
            };
            oDownloader.QualityNotAvailable += (object sender, DataTable oTable, ref string sSelectedQuality) =>
            {
                Console.Write("Quality {0} is not available. Available:", sSelectedQuality);
                foreach (DataRow oRow in oTable.Rows)
                {
                    Console.Write(" {0}", oRow["VideoResolution"]);
                }
                Console.Write(Environment.NewLine + "Quality: ");
                string sAnswer = Console.ReadLine();
                if (!string.IsNullOrEmpty(sAnswer))
                {
                    sSelectedQuality = sAnswer;
                }
            };
            oDownloader.Complete += (sender, e) =>
            {
                Console.WriteLine("Saved: {0}", oDownloader.FileName);
                oFinish();
            };
            oDownloader.Cancelled += (sender, e) => oFinish();
            oDownloader.DownloadError += (sender, oEx) =>
            {
                Console.WriteLine("Error: {0}", oEx.Message);
                oFinish();
            };
            oDownloader.DownloadVideo();
            oDone.WaitOne();
            oWorker.Join();
            if (oDownloader.DownloadState == VideoDownloader.enumDownloadState.Paused)
            {
                Console.WriteLine("Paused. Resume with: YouTubeDownloader.exe resume {0}", oDownloader.Id);
                return 0;
            }
            return oDownloader.DownloadState == VideoDownloader.enumDownloadState.Completed ? 0 : 1;
        }

        /// <summary>
        /// Bytes as megabytes, rounded to two decimals. For example, 1572864 gives 1.5.
        /// </summary>
        public static double GetMBFromBytes(long lBytes)
        {
            return Math.Round(lBytes / 1048576.0, 2);
        }
    }
}
