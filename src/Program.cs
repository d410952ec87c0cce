using System;
using System.Windows.Forms;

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

        [STAThread]
        static void Main()
        {
            Application.Run(new frmHistory());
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
