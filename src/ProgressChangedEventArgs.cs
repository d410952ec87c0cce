using System;

namespace YouTubeDownloader
{
    /// <summary>
    /// Progress of a transfer, raised by VideoDownloader after each chunk.
    /// </summary>
    public class ProgressChangedEventArgs : EventArgs
    {
        private int m_Progress;
        private long m_FileSize;
        private long m_ReceiveSize;

        public ProgressChangedEventArgs(int progress, long fileSize, long receiveSize)
        {
            m_Progress = progress;
            m_FileSize = fileSize;
            m_ReceiveSize = receiveSize;
        }

        /// <summary>
        /// Percent of FileSize received, 0 to 100.
        /// </summary>
        public int Progress
        {
            get { return m_Progress; }
        }

        public long FileSize
        {
            get { return m_FileSize; }
        }

        public long ReceiveSize
        {
            get { return m_ReceiveSize; }
        }
    }
}
