using System;
using System.IO;

namespace YouTubeDownloader
{
    /// <summary>
    /// Appends error lines to ErrorLog.txt in the user's local application data folder, under the
    /// program's name.
    /// </summary>
    public class cErrorLog
    {
        private string m_ClassName = string.Empty;
        private bool m_DisableLogging;

        public string ClassName
        {
            get { return m_ClassName; }
            set { m_ClassName = value; }
        }

        public bool DisableLogging
        {
            get { return m_DisableLogging; }
            set { m_DisableLogging = value; }
        }

        /// <summary>
        /// Writes one dated line with class, method and message. A failure to write is ignored,
        /// since there is nowhere left to report it.
        /// </summary>
        public void Write(string sMethod, string sMessage)
        {
            if (m_DisableLogging)
            {
                return;
            }
            try
            {
                string sFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), Program.sApplicationName);
                Directory.CreateDirectory(sFolder);
                File.AppendAllText(Path.Combine(sFolder, "ErrorLog.txt"), string.Format("{0:yyyy-MM-dd HH:mm:ss}\t{1}\t{2}\t{3}{4}", DateTime.Now, m_ClassName, sMethod, sMessage, Environment.NewLine));
            }
            catch (Exception)
            {
            }
        }
    }
}
