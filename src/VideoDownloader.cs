/*
 * Turns a video page address from one of six sites into direct stream addresses, downloads one of
 * them to a local file, and keeps each download's state in the registry. DownloadVideo starts a
 * background thread on StartDownload, which picks a site routine by a substring of the address.
 * That routine fetches the page, fills oTable with candidate streams, chooses one through
 * GetDownloadUrl or QualityNotAvailable, and calls Start. Start runs DoWork on another background
 * thread to stream the bytes, resuming with a Range header when asked. SaveDetail and LoadDetail
 * rely on the same XML child order, and every event fires on a worker thread.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading;
using System.Data;
using System.Text;
using System.Web;
using System.Collections;
using System.Reflection;
using System.Xml;
using YouTubeDownloader.Properties;
using Microsoft.Win32;
using System.Globalization;

namespace YouTubeDownloader
{
    /// <summary>
    /// One instance tracks one download from page address to finished file, and its fields fill in
    /// stages. The caller sets the address, quality, folder and proxy settings; a site routine sets
    /// title, thumbnail, stream address and file name; DoWork sets size, progress and final state.
    /// Most of these stages end with SaveDetail, so the registry entry under m_Id follows the
    /// changes.
    /// </summary>
    public class VideoDownloader
    {
        /// <summary>
        /// Raised from the resolving thread when the requested quality yields no usable row and the
        /// table holds at least one row. The handler gets oTable and may overwrite the ref quality,
        /// after which spaces are removed and the lookup runs again. The worker waits for the
        /// handler to return, so a handler that shows a dialog holds up resolution until it closes.
        /// </summary>
        public event delQualityNotAvailable QualityNotAvailable;
        /// <summary>
        /// Raised after the stream address and file name are chosen and the entry is saved as
        /// Downloading, just before Start hands the transfer to DoWork.
        /// </summary>
        public event delDownloadStarted DownloadStarted;
        /// <summary>
        /// Raised by DoWork when the read loop ends without error or stop and the local file length
        /// equals the expected size; the file is already closed when handlers run.
        /// </summary>
        public event EventHandler Complete;
        /// <summary>
        /// Raised by DoWork for both a pause and a cancel; handlers tell them apart by
        /// DownloadState, which is already Paused or Stopped when the event fires.
        /// </summary>
        public event EventHandler Cancelled;
        /// <summary>
        /// Raised by DoWork after each chunk of up to 2048 bytes is written, carrying the
        /// percentage, the expected total and the bytes on disk so far.
        /// </summary>
        public event EventHandler<ProgressChangedEventArgs> ProgressChanged;
        /// <summary>
        /// Raised for a failed page fetch, an empty candidate table at selection time, a failure
        /// inside GetDownloadUrl, a failed transfer, and a transfer whose byte count differs from
        /// the expected size. Several catch blocks in the site routines only log and raise nothing.
        /// </summary>
        public event delDownloadError DownloadError;
        /// <summary>
        /// Saved as its integer value by SaveDetail and cast back by LoadDetail, so the member
        /// order of enumDownloadState is part of the stored format.
        /// </summary>
        enumDownloadState m_DownloadState;
        /// <summary>
        /// The page address set by the caller; StartDownload lowercases a copy of it to choose the
        /// site routine.
        /// </summary>
        string m_Videourl = string.Empty;
        /// <summary>
        /// The quality as the caller gave it; read only to derive m_QualityWithoutSpace while that
        /// field is empty.
        /// </summary>
        string m_Quality = string.Empty;
        /// <summary>
        /// The quality key matched against the VideoResolution column. It is filled from m_Quality
        /// with spaces removed, so "best available" becomes "bestavailable", which GetDownloadUrl
        /// treats as the highest available row. Once set, it wins over m_Quality, and a
        /// QualityNotAvailable handler can replace it.
        /// </summary>
        public string m_QualityWithoutSpace = string.Empty;
        /// <summary>
        /// Folder that Path.Combine puts the output file in.
        /// </summary>
        string m_Location = string.Empty;
        /// <summary>
        /// When true, every request except the Vimeo configuration request gets a WebProxy built
        /// from m_Address and m_Port.
        /// </summary>
        private bool m_UseProxy;
        private int m_Port;
        private string m_Address = string.Empty;
        /// <summary>
        /// Byte offset DoWork starts from; Start sets it to the length of the existing file when
        /// resuming, and to zero otherwise.
        /// </summary>
        private long m_StartPoint;
        /// <summary>
        /// Latched by DoWork once Pause or Cancel is seen, which ends its read loop; DownloadVideo
        /// clears it again.
        /// </summary>
        private bool m_Stop;
        /// <summary>
        /// Marks an entry as finished or removed in the saved XML. SaveDetail forces it true for a
        /// Completed download, and Remove sets it directly.
        /// </summary>
        private bool m_History;
        /// <summary>
        /// Whole percentage of the expected size that is on disk, recomputed by DoWork after each
        /// chunk.
        /// </summary>
        private int m_Progress;
        /// <summary>
        /// Expected final file size: the response's content length plus the resume offset.
        /// </summary>
        private long m_FileSize;
        cErrorLog oErrorLog = new cErrorLog();
        /// <summary>
        /// Name of the registry value that holds this download's saved state; it goes into the XML
        /// as written, without Base64.
        /// </summary>
        private string m_Id = string.Empty;
        /// <summary>
        /// Output path that is saved and reused: when Resume is set and this is not empty, the site
        /// routines write to it again instead of picking a new unique name.
        /// </summary>
        private string m_DownloadFileName = string.Empty;
        /// <summary>
        /// Direct stream address picked from oTable; DoWork requests it.
        /// </summary>
        private string m_DownloadUrl = string.Empty;
        /// <summary>
        /// Path DoWork writes to; Start measures this file to find the resume offset.
        /// </summary>
        private string m_FileName = string.Empty;
        private string m_VideoTitle = string.Empty;
        private string m_Status = string.Empty;
        /// <summary>
        /// Thumbnail address from the page's og:image tag in the routines that read one; passed to
        /// DownloadStarted.
        /// </summary>
        private string m_ImagePath = string.Empty;
        /// <summary>
        /// When true and a file exists at m_FileName, Start resumes from that file's length.
        /// </summary>
        private bool m_Resume = false;
        /// <summary>
        /// Checked by DoWork after each write; when true the transfer stops and the state becomes
        /// Stopped.
        /// </summary>
        private bool m_Cancel = false;
        /// <summary>
        /// Checked together with Cancel, but the state becomes Paused; the partial file stays, so a
        /// later run with Resume set appends to it.
        /// </summary>
        private bool m_Pause = false;
        /// <summary>
        /// Set by StartDownload from the address; DoWork sends a browser user agent only for Vimeo
        /// and YouTube.
        /// </summary>
        public enumWebsite m_VideoWebsite = enumWebsite.UnKnown;
        /// <summary>
        /// Length of the local file after the latest write, including any bytes kept from before a
        /// resume; compared with m_FileSize when the loop ends.
        /// </summary>
        private long m_ReceiveSize;
        /// <summary>
        /// Body of the most recent page or configuration fetch, shared by the site routines; each
        /// routine overwrites it before parsing.
        /// </summary>
        string strSource = string.Empty;
        /// <summary>
        /// Candidate streams for the current address, one row each: stream address, format subtype
        /// such as mp4 or webm, quality key, and a number used for ordering. Rows are added
        /// positionally in this column order, and GetDownloadUrl reads columns 0, 1 and 2 by index.
        /// </summary>
        DataTable oTable;

        /// <summary>
        /// Quality key to pixel height. YouTube rows are kept only when their quality is a key
        /// here, and the height becomes the row's sort number for "bestavailable".
        /// </summary>
        Dictionary<string, int> oResolutionValue;
        /// <summary>
        /// Bing format code to quality key; for Bing rows the code itself, not a height, becomes
        /// the sort number.
        /// </summary>
        Dictionary<int, string> oResolutionValueBing;

        /// <summary>
        /// Percentage from DoWork; the setter writes the same field that SaveDetail persists.
        /// </summary>
        public int Progress
        {
            get { return m_Progress; }
            set { m_Progress = value; }
        }

        /// <summary>
        /// Also set to true by SaveDetail on completion and by Remove.
        /// </summary>
        public bool History
        {
            get { return m_History; }
            set { m_History = value; }
        }

        /// <summary>
        /// Read-only from outside; DoWork and LoadDetail are the only writers.
        /// </summary>
        public long FileSize
        {
            get { return m_FileSize; }
        }

        public string DownloadUrl
        {
            get { return m_DownloadUrl; }
            set { m_DownloadUrl = value; }
        }

        public string FileName
        {
            get { return m_FileName; }
            set { m_FileName = value; }
        }

        public enumWebsite VideoWebsite
        {
            get { return m_VideoWebsite; }
            set { m_VideoWebsite = value; }
        }
        public string DownloadFileName
        {
            get { return m_DownloadFileName; }
            set { m_DownloadFileName = value; }
        }

        /// <summary>
        /// Registry value name for this download; it should be set before DownloadVideo, which
        /// saves at once.
        /// </summary>
        public string Id
        {
            get { return m_Id; }
            set { m_Id = value; }
        }

        /// <summary>
        /// DownloadVideo clears this flag, so a cancel has to be requested after that call; it then
        /// takes effect after the chunk DoWork is writing.
        /// </summary>
        public bool Cancel
        {
            get { return m_Cancel; }
            set { m_Cancel = value; }
        }

        /// <summary>
        /// Same timing as Cancel, but the transfer ends as Paused instead of Stopped.
        /// </summary>
        public bool Pause
        {
            get { return m_Pause; }
            set { m_Pause = value; }
        }

        public bool UseProxy
        {
            get { return m_UseProxy; }
            set { m_UseProxy = value; }
        }

        /// <summary>
        /// Read by Start for the offset and by each site routine to keep the saved file name.
        /// </summary>
        public bool Resume
        {
            get { return m_Resume; }
            set { m_Resume = value; }
        }

        public string Videourl
        {
            get { return m_Videourl; }
            set { m_Videourl = value; }
        }

        /// <summary>
        /// Ignored once m_QualityWithoutSpace holds a value.
        /// </summary>
        public string Quality
        {
            get { return m_Quality; }
            set { m_Quality = value; }
        }

        public string Location
        {
            get { return m_Location; }
            set { m_Location = value; }
        }

        /// <summary>
        /// A value of ErrorOccured, whether set here or restored by LoadDetail, makes the site
        /// routines stop right after the page fetch.
        /// </summary>
        public enumDownloadState DownloadState
        {
            get { return m_DownloadState; }
            set { m_DownloadState = value; }
        }

        /// <summary>
        /// Used only while UseProxy is true, together with Port.
        /// </summary>
        public string Address
        {
            get { return m_Address; }
            set { m_Address = value; }
        }

        public int Port
        {
            get { return m_Port; }
            set { m_Port = value; }
        }

        public string VideoTitle
        {
            get { return m_VideoTitle; }
            set { m_VideoTitle = value; }
        }

        public string Status
        {
            get { return m_Status; }
            set { m_Status = value; }
        }

        public string ImagePath
        {
            get { return m_ImagePath; }
            set { m_ImagePath = value; }
        }

        /// <summary>
        /// Writes this download's fields as XML into the registry value named m_Id and returns the
        /// XML text. The elements are written in a fixed order that LoadDetail reads by position,
        /// so a field added anywhere but after History would shift every later index. The stored
        /// bytes are the UTF-16 form of a Base64 string of the XML in the system code page.
        /// Failures are logged and not thrown.
        /// </summary>
        public string SaveDetail()
        {
            string sReturn = string.Empty;
            RegistryKey oRegistry = null;
            RegistryKey oRegistry1 = null;

            try
            {
                sReturn = "<root>";
                // Free-text fields are Base64-encoded UTF-8 so that characters such as <, & or
                // quotes in a title, path or URL cannot break the hand-built XML, and characters
                // outside the system code page survive. Quality, Id,
                // QualityWithoutSpace and the numeric fields are written raw, so they must not
                // contain XML markup characters.
                sReturn += string.Format("<VideoUrl>{0}</VideoUrl>", Convert.ToBase64String(Encoding.UTF8.GetBytes(m_Videourl)));
                sReturn += string.Format("<Quality>{0}</Quality>", m_Quality);
                sReturn += string.Format("<VideoTitle>{0}</VideoTitle>", Convert.ToBase64String(Encoding.UTF8.GetBytes(m_VideoTitle)));
                sReturn += string.Format("<ImagePath>{0}</ImagePath>", Convert.ToBase64String(Encoding.UTF8.GetBytes(m_ImagePath)));
                sReturn += string.Format("<Id>{0}</Id>", m_Id);
                sReturn += string.Format("<Location>{0}</Location>", Convert.ToBase64String(Encoding.UTF8.GetBytes(m_Location)));
                // Written as the enum's integer, so Completed is stored as 4.
                sReturn += string.Format("<DownloadState>{0}</DownloadState>", (int)m_DownloadState);
                sReturn += string.Format("<DownloadFileName>{0}</DownloadFileName>", Convert.ToBase64String(Encoding.UTF8.GetBytes(m_DownloadFileName)));
                sReturn += string.Format("<DownloadUrl>{0}</DownloadUrl>", Convert.ToBase64String(Encoding.UTF8.GetBytes(m_DownloadUrl)));
                sReturn += string.Format("<FileName>{0}</FileName>", Convert.ToBase64String(Encoding.UTF8.GetBytes(m_FileName)));
                sReturn += string.Format("<QualityWithoutSpace>{0}</QualityWithoutSpace>", m_QualityWithoutSpace);
                sReturn += string.Format("<Status>{0}</Status>", Convert.ToBase64String(Encoding.UTF8.GetBytes(m_Status)));
                sReturn += string.Format("<Progress>{0}</Progress>", m_Progress);
                sReturn += string.Format("<FileSize>{0}</FileSize>", m_FileSize);
                // A Completed download is marked as history before the flag is written, so every
                // save after completion stores True.
                if (m_DownloadState == enumDownloadState.Completed)
                {
                    m_History = true;
                }
                // A bool formats as True or False, which Convert.ToBoolean in LoadDetail parses.
                sReturn += string.Format("<History>{0}</History>", m_History);
                sReturn += "</root>";

                string sXmlString = string.Empty;
                // Outer layer: the XML text is turned into bytes with the system code page and
                // Base64-encoded. The Base64 fields and tag names are plain ASCII, so only the raw
                // fields depend on that code page.
                sXmlString = Convert.ToBase64String(Encoding.Default.GetBytes(sReturn));
                // The Base64 string is stored as UTF-16 bytes, two per character, so a reader must
                // decode the bytes as Unicode before undoing the Base64.
                byte[] bData = Encoding.Unicode.GetBytes(sXmlString);

                RegistryKey oReg = Registry.CurrentUser;
                // Opened writable; if this key is missing, nothing is written and the XML is still
                // returned.
                oRegistry1 = oReg.OpenSubKey("Software", true);
                if (oRegistry1 != null)
                {
                    // CreateSubKey opens the DownloadList key or creates it, so the first save
                    // needs no setup.
                    oRegistry = oRegistry1.CreateSubKey(string.Format("{0}\\DownloadList", Program.sRegistrySubLocation));
                    if (oRegistry != null)
                    {
                        // One binary value per download id; saving again under the same id
                        // replaces the earlier entry.
                        oRegistry.SetValue(m_Id, bData, RegistryValueKind.Binary);
                        oRegistry.Close();
                        // Cleared after closing so the finally block does not close it a second
                        // time.
                        oRegistry = null;
                    }
                }
            }
            catch (Exception oEx)
            {
                // Errors are only logged, so callers, including the worker threads, carry on as if
                // the save had worked.
                oErrorLog.Write("SaveCurrentList", oEx.Message);

            }
            finally
            {
                // Closes keys that were left open when an exception came before the normal close.
                if (oRegistry != null)
                {
                    oRegistry.Close();
                    oRegistry = null;
                }

                if (oRegistry1 != null)
                {
                    oRegistry1.Close();
                    oRegistry1 = null;
                }
            }
            // Returns the XML before encoding, even when the registry write failed.
            return sReturn;
        }

        /// <summary>
        /// Restores the fields from the outer Base64 text of a saved entry by reading the root's
        /// children by position, in the order SaveDetail writes them: index 0 is VideoUrl and 14 is
        /// History. Free-text fields go through Base64 and UTF-8, while Quality, Id and
        /// QualityWithoutSpace are taken as written. A failure partway, such as an empty element
        /// among the directly read ones, is logged, leaving fields read before it updated and the
        /// rest unchanged.
        /// </summary>
        public bool LoadDetail(string sBase64String)
        {
            bool bResult = false;

            try
            {
                // sBase64String is the outer Base64 text written by SaveDetail, already turned
                // back from UTF-16 bytes into a string. As SaveDetail encoded them, the outer
                // Base64 layer is decoded with Encoding.Default and the free-text fields with UTF-8.
                var base64EncodedBytes = System.Convert.FromBase64String(sBase64String);
                string originalDecode = Encoding.Default.GetString(base64EncodedBytes);
                XmlDocument oDocument = new XmlDocument();
                // With no resolver, the parser fetches no external DTDs or entities named in the
                // text.
                oDocument.XmlResolver = null;
                oDocument.LoadXml(originalDecode);
                // FirstChild is the root element because SaveDetail writes no XML declaration
                // before it.
                XmlNode oRoot = oDocument.FirstChild;
                // The saved VideoUrl must be non-empty: an empty one leaves the element without a
                // text node, reading FirstChild.Value then throws, and the load stops here.
                m_Videourl = Encoding.UTF8.GetString(Convert.FromBase64String(oRoot.ChildNodes[0].FirstChild.Value));
                m_Quality = oRoot.ChildNodes[1].FirstChild.Value;
                // Title, image path, location, download file name, download URL, file name,
                // quality-without-space and status are read with a FirstChild check. An empty
                // string Base64-encodes to an empty string, which writes an element with no text
                // node; such a field keeps the value it had before the call.
                if (oRoot.ChildNodes[2].FirstChild != null)
                {
                    m_VideoTitle = Encoding.UTF8.GetString(Convert.FromBase64String(oRoot.ChildNodes[2].FirstChild.Value));
                }
                if (oRoot.ChildNodes[3].FirstChild != null)
                {
                    m_ImagePath = Encoding.UTF8.GetString(Convert.FromBase64String(oRoot.ChildNodes[3].FirstChild.Value));
                }
                // Id, DownloadState, Progress, FileSize and History are read directly. SaveDetail
                // always gives the last four text, and Id needs a non-empty value for the same
                // reason as VideoUrl.
                m_Id = oRoot.ChildNodes[4].FirstChild.Value;
                if (oRoot.ChildNodes[5].FirstChild != null)
                {
                    m_Location = Encoding.UTF8.GetString(Convert.FromBase64String(oRoot.ChildNodes[5].FirstChild.Value));
                }
                // The stored integer is cast back; a number outside the enum still casts and gives
                // a state with no name.
                m_DownloadState = (enumDownloadState)(Convert.ToInt32(oRoot.ChildNodes[6].FirstChild.Value));
                if (oRoot.ChildNodes[7].FirstChild != null)
                {
                    m_DownloadFileName = Encoding.UTF8.GetString(Convert.FromBase64String(oRoot.ChildNodes[7].FirstChild.Value));
                }
                if (oRoot.ChildNodes[8].FirstChild != null)
                {
                    m_DownloadUrl = Encoding.UTF8.GetString(Convert.FromBase64String(oRoot.ChildNodes[8].FirstChild.Value));
                }
                if (oRoot.ChildNodes[9].FirstChild != null)
                {
                    m_FileName = Encoding.UTF8.GetString(Convert.FromBase64String(oRoot.ChildNodes[9].FirstChild.Value));
                }
                if (oRoot.ChildNodes[10].FirstChild != null)
                {
                    // Read as written, matching SaveDetail, which does not Base64-encode this
                    // field.
                    m_QualityWithoutSpace = oRoot.ChildNodes[10].FirstChild.Value;
                }
                if (oRoot.ChildNodes[11].FirstChild != null)
                {
                    m_Status = Encoding.UTF8.GetString(Convert.FromBase64String(oRoot.ChildNodes[11].FirstChild.Value));
                }
                m_Progress = Convert.ToInt32(oRoot.ChildNodes[12].FirstChild.Value);
                m_FileSize = Convert.ToInt64(oRoot.ChildNodes[13].FirstChild.Value);
                // Parses the True or False written by SaveDetail.
                m_History = Convert.ToBoolean(oRoot.ChildNodes[14].FirstChild.Value);
                oDocument = null;
            }
            catch (Exception oEx)
            {
                oErrorLog.Write("LoadDetail", oEx.Message);
            }
            return bResult;
        }

        /// <summary>
        /// Stores a caller-supplied string as a binary value named DownloadList directly under the
        /// program's registry key, encoded with the system code page. That value sits beside the
        /// DownloadList subkey where SaveDetail writes per-download entries. Returns true only
        /// after the value is set; a null or empty string returns false before anything is written.
        /// </summary>
        private bool SaveCurrentList(string sData)
        {
            bool bResult = false;

            RegistryKey oReg = Registry.CurrentUser;
            RegistryKey oRegistry1 = oReg.OpenSubKey("Software", true);

            if (string.IsNullOrEmpty(sData))
            {
                return false;
            }
            byte[] bData = Encoding.Default.GetBytes(sData);

            RegistryKey oRegistry = null;

            try
            {
                if (oRegistry1 != null)
                {
                    oRegistry = oRegistry1.CreateSubKey(Program.sRegistrySubLocation);
                    if (oRegistry != null)
                    {
                        oRegistry.SetValue("DownloadList", bData, RegistryValueKind.Binary);
                        oRegistry.Close();
                        oRegistry = null;
                        bResult = true;
                    }
                }
            }
            catch (Exception oEx)
            {
                oErrorLog.Write("SaveCurrentList", oEx.Message);
            }
            finally
            {
                if (oRegistry != null)
                {
                    oRegistry.Close();
                    oRegistry = null;
                }

                if (oRegistry1 != null)
                {
                    oRegistry1.Close();
                    oRegistry1 = null;
                }
            }
            return bResult;
        }

        /// <summary>
        /// Builds the candidate table schema and the two quality maps that the site routines and
        /// GetDownloadUrl rely on; any exception is logged.
        /// </summary>
        public VideoDownloader()
        {
            oErrorLog.ClassName = "VideoDownloader";
            oErrorLog.DisableLogging = Program.DisableLogging;
            try
            {
                oTable = new DataTable();
                oTable.Columns.Add("DownloadUrl", typeof(string));
                oTable.Columns.Add("VideoType", typeof(string));
                oTable.Columns.Add("VideoResolution", typeof(string));
                // Numeric so that DataTable.Select can sort rows by it when "bestavailable" is
                // requested.
                oTable.Columns.Add("VideoResolutionNumber", typeof(int));
                oResolutionValue = new Dictionary<string, int>();
                // Heights double as the ordering for "bestavailable": with rows for hd1080 and
                // hd720, 1080 sorts first.
                oResolutionValue.Add("highres", 2160);
                oResolutionValue.Add("hd1080", 1080);
                oResolutionValue.Add("hd720", 720);
                oResolutionValue.Add("large", 480);
                oResolutionValue.Add("medium", 360);
                oResolutionValue.Add("small", 240);

                oResolutionValueBing = new Dictionary<int, string>();
                // Only Bing format codes 101 to 104 are recognised. A Bing row stores the code as
                // its sort number, so 104 (hd720) ranks above 101 (small).
                oResolutionValueBing.Add(104, "hd720");
                oResolutionValueBing.Add(103, "large");
                oResolutionValueBing.Add(102, "medium");
                oResolutionValueBing.Add(101, "small");
            }
            catch (Exception oEx)
            {
                oErrorLog.Write("VideoDownloader", oEx.Message);
            }
        }

        /// <summary>
        /// Handlers receive the exception that stopped the download and run on the worker thread
        /// that raised it.
        /// </summary>
        public delegate void delDownloadError(object sender, Exception oEx);
        /// <summary>
        /// Start to Download Video...
        /// </summary>
        public void DownloadVideo()
        {
            try
            {
                // Without this, rows from an earlier attempt would be offered again and could be
                // chosen.
                oTable.Rows.Clear();
                // Clearing all three flags lets an instance that was paused or cancelled run
                // again; a Cancel or Pause set before this call is discarded.
                m_Pause = m_Cancel = m_Stop = false;
                // Persists the entry before any network activity, so it exists in the registry
                // even if resolution fails at once.
                SaveDetail();
                Thread oThreadGetUrl = new Thread(StartDownload);
                // A background thread does not keep the process alive if the program exits during
                // resolution.
                oThreadGetUrl.IsBackground = true;
                // Returns at once; results arrive only through the events.
                oThreadGetUrl.Start();
            }
            catch (Exception oEx)
            {
                oErrorLog.Write("DownloadVideo", oEx.Message);
            }
        }

        /// <summary>
        /// The ref argument carries the requested quality in and the replacement out; the worker
        /// waits for the handler, then strips spaces from whatever it returned.
        /// </summary>
        public delegate void delQualityNotAvailable(object sender, DataTable oTable, ref string sSelectedQuality);
        /// <summary>
        /// Start to Download Youtube Video...
        /// </summary>
        void StartDownloadYoutube()
        {
            // Uses the stored page address; StartDownloadMetacafe calls the other overload with a
            // YouTube watch address instead.
            StartDownloadYoutube(m_Videourl);
        }
        /// <summary>
        /// Fetches the page, reads title and thumbnail from meta tags, collects streams through one
        /// of two parsers, picks one and starts the transfer. A page without the text "video_id"
        /// ends the routine with nothing downloaded and no event. A failed fetch sets ErrorOccured,
        /// raises DownloadError and saves; a later failure sets the state and raises the event
        /// without saving.
        /// </summary>
        void StartDownloadYoutube(string sVideoUrl)
        {
            try
            {
                HttpWebRequest httpWebRequest = null;
                HttpWebResponse httpWebResponse = null;
                httpWebRequest = (HttpWebRequest)WebRequest.Create(sVideoUrl);
                if (m_UseProxy)
                {
                    WebProxy wp = new WebProxy(m_Address, m_Port);
                    httpWebRequest.Proxy = wp;
                }
                // The first response only supplies its ResponseUri, the final address after
                // redirects; the page is then requested again from that address.
                httpWebResponse = (HttpWebResponse)httpWebRequest.GetResponse();
                httpWebRequest = (HttpWebRequest)WebRequest.Create(httpWebResponse.ResponseUri);
                if (m_UseProxy)
                {
                    WebProxy wp = new WebProxy(m_Address, m_Port);
                    httpWebRequest.Proxy = wp;
                }
                httpWebResponse = (HttpWebResponse)httpWebRequest.GetResponse();
                // The page is decoded with the system code page, whatever charset the server
                // declares.
                StreamReader sr = new StreamReader(httpWebResponse.GetResponseStream(), Encoding.Default);
                strSource = sr.ReadToEnd();
            }
            catch (Exception oEx)
            {
                oErrorLog.Write("StartDownloadYoutube|DownloadString", oEx.Message);

                m_DownloadState = enumDownloadState.ErrorOccured;
                if (DownloadError != null)
                {
                    DownloadError(this, oEx);
                }
                SaveDetail();
                return;
            }

            try
            {
                // Reached only after a successful fetch, so this exits when the state was already
                // ErrorOccured before the call, for example restored by LoadDetail, and raises no
                // event.
                if (m_DownloadState == enumDownloadState.ErrorOccured)
                {
                    return;
                }
                string sDownloadUrl = string.Empty;

                string sVideoTitle = string.Empty;
                if (strSource.IndexOf("video_id") > -1)
                {
                    // Captures the title attribute up to the first quote followed by >.
                    // Regex.Match returns an unsuccessful Match rather than null when nothing is
                    // found; its group 1 is then an empty string, so the title becomes empty.
                    Match oMatch = Regex.Match(strSource, "<meta name=\"title\" content=\"(.*?)\">", RegexOptions.IgnoreCase);

                    string sTitle = string.Empty;
                    if (oMatch != null)
                    {
                        sTitle = HttpUtility.HtmlDecode(oMatch.Groups[1].ToString());
                        string sInvalid = new string(Path.GetInvalidFileNameChars());
                        // Removes every character listed by Path.GetInvalidFileNameChars, so "A/B:
                        // C?" becomes "AB C"; Regex.Escape keeps characters such as the backslash
                        // literal inside the character class.
                        sTitle = Regex.Replace(sTitle, "[" + Regex.Escape(sInvalid) + "]", "");
                        // m_VideoTitle and the local sVideoTitle both get the stripped title;
                        // sTitle is later overwritten with the output path.
                        m_VideoTitle = sVideoTitle = sTitle;
                    }

                    oMatch = Regex.Match(strSource, "<meta property=\"og:image\" content=\"(.*?)\">", RegexOptions.IgnoreCase);
                    if (oMatch != null)
                    {
                        // The thumbnail address is taken as written and is an empty string when
                        // the tag is absent.
                        m_ImagePath = oMatch.Groups[1].ToString();
                    }

                    // Matches the flashvars attribute, with an optional backslash before the
                    // opening quote as it appears inside an escaped script string, and stops at
                    // the next quote.
                    oMatch = Regex.Match(strSource, "flashvars=(\\\\){0,1}\".*?\"", RegexOptions.IgnoreCase);

                    string sYouTubeConfig = string.Empty;
                    // Without usable flashvars, including the escaped __flashvars__ placeholder,
                    // the streams are read from the player configuration JSON instead.
                    if (oMatch == null || string.IsNullOrEmpty(oMatch.Value) || oMatch.Value.ToLower() == "flashvars=\\\"__flashvars__\\\"")
                    {
                        GetUrlFromYoutube2(strSource);
                    }
                    else
                    {
                        if (oMatch != null)
                        {
                            sYouTubeConfig = oMatch.Value;
                        }
                        // Passes the whole matched attribute; GetUrlFromYoutube1 strips the prefix
                        // itself.
                        GetUrlFromYoutube1(sYouTubeConfig);
                    }

                    // An empty table ends the routine with no event, and the state stays as it
                    // was.
                    if (oTable.Rows.Count > 0)
                    {
                        if (string.IsNullOrEmpty(m_QualityWithoutSpace))
                        {
                            // Derived once per instance; a value restored by LoadDetail or chosen
                            // earlier through QualityNotAvailable wins over m_Quality.
                            m_QualityWithoutSpace = Regex.Replace(m_Quality, "[ ]", "");
                        }
                        DataRow[] oQualityRows = oTable.Select("VideoResolution='" + m_QualityWithoutSpace + "'");
                        string sSelectedQuality = string.Empty;
                        string sFileType = string.Empty;

                        if (oQualityRows != null)
                        {
                            // GetDownloadUrl prefers mp4, then m4v, then x-flv, then webm within
                            // the quality, and sets sFileType to the matching extension with its
                            // dot.
                            sDownloadUrl = GetDownloadUrl(oTable, m_QualityWithoutSpace, ref sFileType);
                        }
                        // If no handler is attached, sDownloadUrl stays empty and the code goes
                        // on; DoWork then fails to create the request and raises DownloadError.
                        if (string.IsNullOrEmpty(sDownloadUrl))
                        {
                            if (QualityNotAvailable != null)
                            {
                                sSelectedQuality = m_QualityWithoutSpace;
                                if (oTable != null && oTable.Rows.Count > 0)
                                {
                                    // After the handler returns, spaces are removed from its
                                    // choice and the lookup runs once more; a choice that still
                                    // matches nothing leaves the address empty.
                                    QualityNotAvailable(this, oTable, ref sSelectedQuality);
                                    m_QualityWithoutSpace = Regex.Replace(sSelectedQuality, "[ ]", "");
                                    sDownloadUrl = GetDownloadUrl(oTable, m_QualityWithoutSpace, ref sFileType);
                                }
                                else
                                {
                                    m_DownloadState = enumDownloadState.ErrorOccured;
                                    Exception oExError = new Exception(Resources.VideoDownload_ErrorOccured);
                                    if (DownloadError != null)
                                    {
                                        DownloadError(this, oExError);
                                    }
                                    return;
                                }
                            }
                        }
                        // The output path joins folder, title, quality and extension: "C:\Videos",
                        // "My clip", "hd720" and ".mp4" give "C:\Videos\My clip_hd720.mp4".
                        sTitle = Path.Combine(m_Location, sTitle + "_" + m_QualityWithoutSpace + sFileType);
                        // If that file already exists, a numbered variant is used instead.
                        sTitle = GetUniqueFileName(sTitle);

                        m_DownloadUrl = sDownloadUrl;

                        // When resuming with a saved file name, the transfer continues into that
                        // file so Start can append from its length; otherwise the new unique path
                        // becomes both the working and the saved file name.
                        if (!string.IsNullOrEmpty(m_DownloadFileName) & m_Resume)
                        {
                            m_FileName = m_DownloadFileName;
                        }
                        else
                        {
                            m_FileName = m_DownloadFileName = sTitle;
                        }
                        // sTitle is now the output path, so the title is set again from
                        // sVideoTitle, the decoded title with invalid characters already stripped.
                        m_VideoTitle = sVideoTitle;
                        // The state is set and saved before DownloadStarted fires, so a handler
                        // reading the entry sees Downloading; Start then hands off to DoWork and
                        // this thread ends.
                        m_DownloadState = enumDownloadState.Downloading;
                        SaveDetail();
                        if (DownloadStarted != null)
                        {
                            DownloadStarted(this, sVideoTitle, m_ImagePath);
                        }
                        Start();
                    }
                }
            }
            catch (Exception oEx)
            {
                // A parse or selection failure sets ErrorOccured and raises DownloadError but does
                // not save the entry.
                oErrorLog.Write("StartDownloadYoutube|DownloadString", oEx.Message);

                m_DownloadState = enumDownloadState.ErrorOccured;
                if (DownloadError != null)
                {
                    DownloadError(this, oEx);
                }
            }
        }

        /// <summary>
        /// Returns group 1 of the first case-insensitive match of sPattern in sSource, or an empty
        /// string when nothing matches or the pattern has no group. For example,
        /// "itag=22&amp;quality=hd720" with "quality=(.*?)(&amp;|$)" gives "hd720". The patterns
        /// are not anchored to a parameter start, so the first place the key text appears wins,
        /// even at the end of a longer name; among the callers' patterns only the ms one has a word
        /// boundary.
        /// </summary>
        private string GetMatchedValue(string sSource, string sPattern)
        {
            string sValue = string.Empty;
            try
            {
                MatchCollection moMatchCollection = Regex.Matches(sSource, sPattern, RegexOptions.IgnoreCase);
                if (moMatchCollection != null && moMatchCollection.Count > 0)
                {
                    Match moMatch = moMatchCollection[0];
                    if (moMatch != null && !string.IsNullOrEmpty(moMatch.Value))
                    {
                        if (moMatch.Groups.Count > 1)
                        {
                            sValue = moMatch.Groups[1].Value;
                        }
                    }
                }
            }
            catch (Exception oEx)
            {
                oErrorLog.Write("GetMatchedValue", oEx.Message);
            }
            return sValue;

        }
        /// <summary>
        /// Parses the flashvars attribute into rows of oTable. After two URL decodes and removal of
        /// everything up to url_encoded_fmt_stream_map=, the text is split at each "url=". Each
        /// piece yields a stream address, a format subtype from type=video/ and a quality from
        /// &amp;quality=. Pieces without a recognised quality key are dropped; an error is logged
        /// and ends the parse, keeping the rows added so far.
        /// </summary>
        private void GetUrlFromYoutube1(string strMatchDecoded)
        {
            try
            {
                // Decoded twice because the values are URL-encoded twice: "%2526" becomes "%26"
                // and then "&".
                strMatchDecoded = HttpUtility.UrlDecode(strMatchDecoded);
                strMatchDecoded = HttpUtility.UrlDecode(strMatchDecoded);

                // Drops the attribute prefix and every flash variable before the stream map.
                strMatchDecoded = Regex.Replace(strMatchDecoded, "flashvars=\".*?url_encoded_fmt_stream_map=", string.Empty);

                string[] arrFlashArgs = strMatchDecoded.Split(new string[] { "url=" }, StringSplitOptions.None);
                // Element 0 holds whatever preceded the first "url=", not a stream, so it is
                // blanked to be skipped.
                arrFlashArgs[0] = string.Empty;

                string sMatch = string.Empty;
                foreach (string sTempFlashArgs in arrFlashArgs)
                {
                    if (!string.IsNullOrEmpty(sTempFlashArgs))
                    {
                        // Restores the "url=" that Split removed so the patterns below can anchor
                        // on it.
                        sMatch = "url=" + sTempFlashArgs;

                        // Group 1 is the address up to "&type=video/" and group 2 the subtype up
                        // to ";" or "&": "url=A&type=video/mp4;+codecs" gives "A" and "mp4".
                        Match mMatch = Regex.Match(sMatch, "url=(.*?)&type=video\\/(.*?)(;|&)", RegexOptions.IgnoreCase);
                        if (mMatch != null && !string.IsNullOrEmpty(mMatch.Value))
                        {
                            string sVideoUrl = mMatch.Groups[1].Value;
                            // When the quality parameter is not inside the captured address, the
                            // address is captured again through the quality value, and the third
                            // pattern re-matches so that group 2 is still the subtype.
                            if (!sVideoUrl.Contains("&quality="))
                            {
                                mMatch = Regex.Match(sMatch, "url=(.*?&quality=(.*?))(&|,)", RegexOptions.IgnoreCase);
                                if (mMatch != null && !string.IsNullOrEmpty(mMatch.Value))
                                {
                                    sVideoUrl = mMatch.Groups[1].Value;
                                    // String.Replace turns each "sig" in the address into
                                    // "signature", which renames the sig parameter.
                                    sVideoUrl = sVideoUrl.Replace("sig", "signature");
                                    mMatch = Regex.Match(sMatch, "url=(.*?)&type=video\\/(.*?)(;|&)(.*?)&quality=(.*?)(&|,)", RegexOptions.IgnoreCase);
                                }
                                else
                                {
                                    // A piece with no quality anywhere is skipped.
                                    continue;
                                }
                            }
                            else
                            {
                                sVideoUrl = sVideoUrl.Replace("sig", "signature");
                            }
                            string sVideoType = mMatch.Groups[2].Value;
                            string sVideoResolution = string.Empty;

                            Match rMatch = null;
                            // Reads the quality value, which ends at "&", at ",", or at the end of
                            // the address.
                            rMatch = Regex.Match(sVideoUrl, @"&quality=(.*?)(&|,|$)", RegexOptions.IgnoreCase);
                            if (!string.IsNullOrEmpty(rMatch.Value))
                            {
                                if (rMatch != null)
                                {
                                    sVideoResolution = rMatch.Groups[1].Value;
                                    if (sVideoResolution.Contains("\\u0026"))
                                    {
                                        sVideoResolution = sVideoResolution.Replace("\\u0026", "&");
                                        Match rrMatch = Regex.Match(sVideoResolution, @"(.*?)(&|,|$)", RegexOptions.IgnoreCase);
                                        if (string.IsNullOrEmpty(rrMatch.Value))
                                        {
                                            continue;
                                        }
                                        if (rrMatch != null)
                                        {
                                            sVideoResolution = rrMatch.Groups[1].Value;
                                        }
                                    }
                                }

                                // Only keys in oResolutionValue are kept, with their height as the
                                // sort number.
                                if (oResolutionValue.ContainsKey(sVideoResolution))
                                {
                                    oTable.Rows.Add(sVideoUrl, sVideoType, sVideoResolution, oResolutionValue[sVideoResolution]);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception oEx)
            {
                oErrorLog.Write("GetUrlFromYoutube1", oEx.Message);
            }
        }

        /// <summary>
        /// Reads stream rows from the player configuration JSON. It tries a yt.playerConfig
        /// assignment, then a ytplayer.config assignment, then a data-swf-config attribute, and
        /// uses the first that matches. Each entry of args.url_encoded_fmt_stream_map becomes a
        /// rebuilt stream address with its parameters in a fixed order. Entries whose quality is
        /// not in oResolutionValue are dropped, and an error is logged, keeping the rows added so
        /// far.
        /// </summary>
        private void GetUrlFromYoutube2(string strSource)
        {
            try
            {
                string sConfig = string.Empty;
                // The lazy group stops at the first "};", so it lacks the last closing brace:
                // "ytplayer.config = {"args":{"a":1}};" captures "{"args":{"a":1}", and the brace
                // is added back before decoding.
                Match mtch = Regex.Match(strSource, "yt.playerConfig = (.*?)};", RegexOptions.IgnoreCase);
                if (mtch == null || string.IsNullOrEmpty(mtch.Value))
                {
                    mtch = Regex.Match(strSource, "ytplayer.config = (.*?)};", RegexOptions.IgnoreCase);
                }
                if (mtch == null || string.IsNullOrEmpty(mtch.Value))
                {
                    // The attribute pattern ends at a brace followed by a quote, so here too the
                    // last brace is cut off.
                    mtch = Regex.Match(strSource, "data-swf-config=\"(.*?)}\"", RegexOptions.IgnoreCase);
                }
                if (mtch != null && !string.IsNullOrEmpty(mtch.Value) && mtch.Groups.Count > 1)
                {
                    string sValue = mtch.Groups[1].Value;
                    // Adds back the brace that the pattern consumed.
                    Hashtable oHashBody = (Hashtable)cJson.JsonDecode(sValue + "}");
                    if (oHashBody == null)
                    {
                        // The data-swf-config attribute value is HTML-encoded, so JSON decoding
                        // fails on the raw text. It is decoded twice for doubly encoded entities:
                        // "&amp;quot;" becomes "&quot;" and then a quote.
                        string sDecoded = HttpUtility.HtmlDecode(sValue);
                        sDecoded = HttpUtility.HtmlDecode(sDecoded);
                        oHashBody = (Hashtable)cJson.JsonDecode(sDecoded + "}");
                    }
                    if (oHashBody != null && oHashBody.ContainsKey("args"))
                    {
                        Hashtable oHash = (Hashtable)oHashBody["args"];
                        if (oHash != null && oHash.ContainsKey("url_encoded_fmt_stream_map"))
                        {
                            // The stream map is a comma-separated list, and each entry is itself a
                            // URL-encoded query string.
                            sConfig = (string)oHash["url_encoded_fmt_stream_map"];
                            string[] sMaps = sConfig.Split(new string[] { "," }, StringSplitOptions.None);
                            foreach (string sMap in sMaps)
                            {
                                // One decode turns an entry's %26 and %3D back into & and =, so
                                // its parameters can be matched by name.
                                string sDecodedMap = HttpUtility.UrlDecode(sMap);
                                // The signature may arrive as sig, signature or s; the first
                                // non-empty one is used, and it is always sent as signature.
                                string sSignature = GetMatchedValue(sDecodedMap, "sig=(.*?)(&|$)");
                                if (string.IsNullOrEmpty(sSignature))
                                {
                                    sSignature = GetMatchedValue(sDecodedMap, "signature=(.*?)(&|$)");
                                }
                                if (string.IsNullOrEmpty(sSignature))
                                {
                                    sSignature = GetMatchedValue(sDecodedMap, "&s=(.*?)(&|$)");
                                }
                                string sFallBackHost = GetMatchedValue(sDecodedMap, "fallback_host=(.*?)(&|$)");
                                string sParamExpire = GetMatchedValue(sDecodedMap, "expire=(.*?)(&|$)");

                                // Takes the address through its "?", so the rebuilt parameters can
                                // follow directly: "url=A?x" gives "A?".
                                string sUrl = GetMatchedValue(sDecodedMap, "url=(.*?\\?)");
                                if (string.IsNullOrEmpty(sUrl))
                                {
                                    // Without a url field, the conn value with rtmpe swapped for
                                    // http and a "?" appended is used as the base address.
                                    sUrl = GetMatchedValue(sDecodedMap, "conn=(.*?)(&|$)");
                                    sUrl = sUrl.Replace("rtmpe", "http");
                                    sUrl = sUrl + "?";
                                }

                                // Each missing parameter gives an empty string, which still
                                // appears in the rebuilt address as the name and "=" with no
                                // value.
                                string sParams = GetMatchedValue(sDecodedMap, "sparams=(.*?)(&|$)");
                                string sItag = GetMatchedValue(sDecodedMap, "itag=(.*?)(&|$)");
                                string sQuality = GetMatchedValue(sDecodedMap, "quality=(.*?)(&|$)");
                                string sType = GetMatchedValue(sDecodedMap, "type=(.*?)(&|$)");
                                string sRatebypass = GetMatchedValue(sDecodedMap, "ratebypass=(.*?)(&|$)");
                                string sVersion = GetMatchedValue(sDecodedMap, "sver=(.*?)(&|$)");
                                string sCp = GetMatchedValue(sDecodedMap, "cp=(.*?)(&|$)");
                                string sUPN = GetMatchedValue(sDecodedMap, "upn=(.*?)(&|$)");
                                string sIP = GetMatchedValue(sDecodedMap, "ip=(.*?)(&|$)");
                                // The \b stops this pattern from matching inside a longer name
                                // that ends in ms.
                                string sMS = GetMatchedValue(sDecodedMap, @"\bms=(.*?)(&|$)");
                                string sMV = GetMatchedValue(sDecodedMap, "mv=(.*?)(&|$)");
                                string sSource = GetMatchedValue(sDecodedMap, "source=(.*?)(&|$)");
                                string sKey = GetMatchedValue(sDecodedMap, "key=(.*?)(&|$)");
                                string sId = GetMatchedValue(sDecodedMap, "id=(.*?)(&|$)");
                                string sFexp = GetMatchedValue(sDecodedMap, "fexp=(.*?)(&|$)");
                                string sIpBits = GetMatchedValue(sDecodedMap, "ipbits=(.*?)(&|$)");
                                string sNewshard = GetMatchedValue(sDecodedMap, "newshard=(.*?)(&|$)");
                                string sMt = GetMatchedValue(sDecodedMap, "mt=(.*?)(&|$)");

                                string sGcr = GetMatchedValue(sDecodedMap, "gcr=(.*?)(&|$)");
                                string sGcrText = string.Empty;
                                // gcr is added only when present, prefix included, unlike the
                                // parameters above.
                                if (!string.IsNullOrEmpty(sGcr))
                                {
                                    sGcrText = "&gcr=" + sGcr;
                                }
                                // The stream address is rebuilt from the base address and the
                                // parsed parameters in this fixed order, not in the entry's own
                                // order.
                                string sStreamUrl = string.Format("{0}itag={1}&ratebypass={2}&upn={3}&key={4}&ip={5}&mt={6}&fexp={7}&newshard={8}&expire={9}&id={10}&sver={11}&ms={12}&cp={13}&ipbits={14}&mv={15}{16}&sparams={17}&source={18}&type={19}&signature={20}&fallback_host={21}&quality={22}", sUrl, sItag, sRatebypass, sUPN, sKey, sIP, sMt, sFexp, sNewshard, sParamExpire, sId, sVersion, sMS, sCp, sIpBits, sMV, sGcrText, sParams, sSource, sType, sSignature, sFallBackHost, sQuality);
                                if (oResolutionValue.ContainsKey(sQuality))
                                {
                                    // The subtype comes from a type such as "video/mp4;
                                    // codecs=..." giving "mp4"; a type without ";" gives an empty
                                    // subtype, which GetDownloadUrl never selects.
                                    string sMapType = GetMatchedValue(sType, "video/(.*?);");
                                    oTable.Rows.Add(sStreamUrl, sMapType, sQuality, oResolutionValue[sQuality]);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception oEx)
            {
                oErrorLog.Write("GetUrlFromYoutube2", oEx.Message);
            }
        }

        /// <summary>
        /// Fetches a Bing page once, reads title and thumbnail, HTML-decodes the page and parses
        /// the last videofiles array into rows keyed by format code. Selection, naming and start
        /// follow the same steps as the YouTube routine. Exceptions after the fetch are only logged
        /// here: the state stays unchanged and no DownloadError is raised.
        /// </summary>
        private void StartDownloadBing()
        {
            try
            {
                HttpWebRequest httpWebRequest = null;
                HttpWebResponse httpWebResponse = null;
                httpWebRequest = (HttpWebRequest)WebRequest.Create(m_Videourl);
                if (m_UseProxy)
                {
                    WebProxy wp = new WebProxy(m_Address, m_Port);
                    httpWebRequest.Proxy = wp;
                }
                httpWebResponse = (HttpWebResponse)httpWebRequest.GetResponse();
                StreamReader sr = new StreamReader(httpWebResponse.GetResponseStream(), Encoding.Default);
                strSource = sr.ReadToEnd();

            }
            catch (Exception oEx)
            {
                oErrorLog.Write("StartDownloadBing|DownloadString", oEx.Message);

                m_DownloadState = enumDownloadState.ErrorOccured;
                if (DownloadError != null)
                {
                    DownloadError(this, oEx);
                }
                SaveDetail();
                return;
            }

            try
            {
                if (m_DownloadState == enumDownloadState.ErrorOccured)
                {
                    return;
                }
                string sDownloadUrl = string.Empty;

                string sVideoTitle = string.Empty;

                // Allows spaces and a self-closing slash before >, unlike the YouTube title
                // pattern.
                Match oMatch = Regex.Match(strSource, "<meta name=\"title\" content=\"(.*?)\"[ ]{0,}(>|/>)", RegexOptions.IgnoreCase);

                string sTitle = string.Empty;
                if (oMatch != null)
                {
                    sTitle = HttpUtility.HtmlDecode(oMatch.Groups[1].ToString());
                    string sInvalid = new string(Path.GetInvalidFileNameChars());
                    sTitle = Regex.Replace(sTitle, "[" + Regex.Escape(sInvalid) + "]", "");
                    m_VideoTitle = sVideoTitle = sTitle;
                }

                oMatch = Regex.Match(strSource, "<meta property=\"og:image\" content=\"(.*?)\"[ ]{0,}(>|/>)", RegexOptions.IgnoreCase);
                if (oMatch != null)
                {
                    m_ImagePath = oMatch.Groups[1].ToString();
                }

                string sHtml = strSource;
                // The page is HTML-decoded first so that entity-encoded quotes and apostrophes in
                // the script text can match the patterns.
                sHtml = HttpUtility.HtmlDecode(sHtml);

                // Captures the array after "videofiles:" up to the first "]".
                string sPattern = "videofiles:[ ]{1,}(\\[.*?])";
                MatchCollection matches = Regex.Matches(sHtml, sPattern, RegexOptions.IgnoreCase);

                string sJSon = string.Empty;

                // Each match overwrites sJSon, so the last non-empty array on the page is used.
                foreach (Match match in matches)
                {
                    if (match != null && !string.IsNullOrEmpty(match.Value))
                    {
                        if (match.Groups.Count > 1 && !string.IsNullOrEmpty(match.Groups[1].Value))
                        {
                            sJSon = match.Groups[1].Value;
                        }
                    }
                }
                if (!string.IsNullOrEmpty(sJSon))
                {
                    // Turns \xHH escapes into characters before parsing, so "\x2f" becomes "/".
                    sJSon = Regex.Replace(sJSon, @"\\x([0-9a-f][0-9a-f])", DecodeHexEscape, RegexOptions.IgnoreCase);
                }

                // With no array found, sJSon is empty and no formatCode objects match, so the
                // table stays empty. The code below then ends in DownloadError, at once when a
                // QualityNotAvailable handler is attached, otherwise from DoWork.
                if (sJSon != null)
                {
                    sPattern = "{formatCode:.*?}";
                    MatchCollection mCollection = Regex.Matches(sJSon, sPattern, RegexOptions.IgnoreCase);
                    foreach (Match mMatch in mCollection)
                    {
                        if (mMatch != null && !string.IsNullOrEmpty(mMatch.Value))
                        {
                            string sMatchValue = mMatch.Value;
                            // Fields must appear in this order: formatCode, url in single quotes,
                            // width, height, bitrate; an object with any other layout is skipped.
                            sPattern = "{formatcode:[ ]{1,}(.*?),[ ]{1,}url:[ ]{1,}'(.*?)',[ ]{1,}width:[ ]{1,}(.*?),[ ]{1,}height:[ ]{1,}(.*?),[ ]{1,}bitrate:[ ]{1,}(.*?)\\}";
                            Match mMatch1 = Regex.Match(sMatchValue, sPattern, RegexOptions.IgnoreCase);
                            if (mMatch1 != null && !string.IsNullOrEmpty(mMatch1.Value))
                            {
                                string sFormatCode = mMatch1.Groups[1].Value;
                                string sUrl = mMatch1.Groups[2].Value;
                                sUrl = Regex.Replace(sUrl, @"\\x([0-9a-f][0-9a-f])", DecodeHexEscape, RegexOptions.IgnoreCase);

                                string sWidth = mMatch1.Groups[3].Value;
                                string sHeight = mMatch1.Groups[4].Value;
                                string sBitrate = mMatch1.Groups[5].Value;

                                // The extension of the stream address, without its dot, becomes
                                // the format subtype, so an address ending in "clip.mp4" gives
                                // "mp4".
                                string sExtension = Path.GetExtension(sUrl);
                                // An address with no extension gives an empty string, and
                                // Substring(1) then throws, which ends the routine through the
                                // log-only catch.
                                sExtension = sExtension.Substring(1);

                                // Only format codes 101 to 104 produce rows; a non-numeric code
                                // throws in Convert.ToInt32.
                                if (oResolutionValueBing.ContainsKey(Convert.ToInt32(sFormatCode)))
                                {
                                    oTable.Rows.Add(sUrl, sExtension, oResolutionValueBing[Convert.ToInt32(sFormatCode)], Convert.ToInt32(sFormatCode));

                                }
                            }
                        }

                    }
                    if (string.IsNullOrEmpty(m_QualityWithoutSpace))
                    {
                        m_QualityWithoutSpace = Regex.Replace(m_Quality, "[ ]", "");
                    }
                    DataRow[] oQualityRows = oTable.Select("VideoResolution='" + m_QualityWithoutSpace + "'");

                    string sSelectedQuality = string.Empty;
                    string sFileType = string.Empty;

                    if (oQualityRows != null)
                    {
                        sDownloadUrl = GetDownloadUrl(oTable, m_QualityWithoutSpace, ref sFileType);
                    }

                    if (string.IsNullOrEmpty(sDownloadUrl))
                    {
                        if (QualityNotAvailable != null)
                        {
                            sSelectedQuality = m_QualityWithoutSpace;
                            if (oTable != null && oTable.Rows.Count > 0)
                            {
                                QualityNotAvailable(this, oTable, ref sSelectedQuality);
                                m_QualityWithoutSpace = Regex.Replace(sSelectedQuality, "[ ]", "");
                                sDownloadUrl = GetDownloadUrl(oTable, m_QualityWithoutSpace, ref sFileType);
                            }
                            else
                            {
                                m_DownloadState = enumDownloadState.ErrorOccured;
                                Exception oExError = new Exception(Resources.VideoDownload_ErrorOccured);
                                if (DownloadError != null)
                                {
                                    DownloadError(this, oExError);
                                }
                                return;
                            }
                        }
                    }
                    sTitle = Path.Combine(m_Location, sTitle + "_" + m_QualityWithoutSpace + sFileType);
                    sTitle = GetUniqueFileName(sTitle);

                    m_DownloadUrl = sDownloadUrl;

                    if (!string.IsNullOrEmpty(m_DownloadFileName) & m_Resume)
                    {
                        m_FileName = m_DownloadFileName;
                    }
                    else
                    {
                        m_FileName = m_DownloadFileName = sTitle;
                    }
                    m_VideoTitle = sVideoTitle;
                    m_DownloadState = enumDownloadState.Downloading;
                    SaveDetail();
                    if (DownloadStarted != null)
                    {
                        DownloadStarted(this, sVideoTitle, m_ImagePath);
                    }
                    Start();


                }
            }
            catch (Exception oEx)
            {
                oErrorLog.Write("StartDownloadBing", oEx.Message);
            }
        }

        void StartDownloadVimeo()
        {
            string sPattern1 = @"http://.*?/([0-9]{1,}(/|$))";
            Match oMatch = Regex.Match(m_Videourl, sPattern1, RegexOptions.IgnoreCase);
            string VideoId = string.Empty;
            string sOriginalUrl = string.Empty;
            string downloadUrl = string.Empty;
            string sTitle = string.Empty;

            if (oMatch != null && !string.IsNullOrEmpty(oMatch.Value) && oMatch.Groups.Count > 1)
            {
                try
                {
                    HttpWebRequest httpWebRequest_Html = null;
                    HttpWebResponse httpWebResponse_Html = null;
                    // The page fetch uses the proxy; its body is overwritten by the configuration
                    // response before anything reads it.
                    httpWebRequest_Html = (HttpWebRequest)WebRequest.Create(m_Videourl);

                    if (m_UseProxy)
                    {
                        WebProxy wp = new WebProxy(m_Address, m_Port);
                        httpWebRequest_Html.Proxy = wp;
                    }
                    httpWebResponse_Html = (HttpWebResponse)httpWebRequest_Html.GetResponse();
                    StreamReader sr_Html = new StreamReader(httpWebResponse_Html.GetResponseStream(), Encoding.Default);
                    strSource = sr_Html.ReadToEnd();

                    VideoId = oMatch.Groups[1].Value;
                    string uri = "http://player.vimeo.com/config/" + VideoId;
                    HttpWebRequest httpWebRequest = null;
                    HttpWebResponse httpWebResponse = null;
                    httpWebRequest = (HttpWebRequest)WebRequest.Create(uri);
                    // The configuration request sets a browser user agent and no proxy.
                    httpWebRequest.UserAgent = "Mozilla/5.0";
                    httpWebResponse = (HttpWebResponse)httpWebRequest.GetResponse();
                    StreamReader sr = new StreamReader(httpWebResponse.GetResponseStream(), Encoding.Default);
                    strSource = sr.ReadToEnd();
                }
                catch (Exception oEx)
                {
                    oErrorLog.Write("StartDownloadVimeo|DownloadString", oEx.Message);

                    m_DownloadState = enumDownloadState.ErrorOccured;
                    if (DownloadError != null)
                    {
                        DownloadError(this, oEx);
                    }
                    SaveDetail();
                    return;
                }
                string sVideoTitle = string.Empty;
                try
                {
                    if (m_DownloadState == enumDownloadState.ErrorOccured)
                    {
                        return;
                    }

                    Hashtable hashJsonBody = null;
                    hashJsonBody = (Hashtable)cJson.JsonDecode(strSource);

                    // Only the video and request sections are read; without a video section no
                    // rows are added and nothing further happens.
                    if (hashJsonBody.ContainsKey("video"))
                    {
                        Hashtable hashVideo = (Hashtable)hashJsonBody["video"];
                        if (hashVideo != null)
                        {
                            bool bIncludeHD = false;
                            string baseUrl = string.Empty;
                            string sTimeStamp = string.Empty;
                            string sSignature = string.Empty;
                            if (hashVideo.ContainsKey("title"))
                            {
                                // Here m_VideoTitle keeps the title before invalid characters are
                                // stripped, while sTitle gets the stripped form for the file name.
                                sTitle = Convert.ToString(hashVideo["title"]);
                                m_VideoTitle = sVideoTitle = sTitle;
                                string sInvalid = new string(Path.GetInvalidFileNameChars());
                                sTitle = Regex.Replace(sTitle, "[" + Regex.Escape(sInvalid) + "]", "");
                            }
                            if (hashVideo.ContainsKey("hd"))
                            {
                                // hd is numeric in the JSON, and only the value 1 adds the hd row.
                                double iHD = Convert.ToDouble(hashVideo["hd"]);
                                if (iHD == 1)
                                {
                                    bIncludeHD = true;
                                }
                            }
                            Hashtable hashRequest = (Hashtable)hashJsonBody["request"];
                            if (hashRequest != null)
                            {
                                // player_url, timestamp and signature fill the play_redirect
                                // address; Convert.ToString turns a missing one into empty text.
                                baseUrl = Convert.ToString(hashRequest["player_url"]);
                                sTimeStamp = Convert.ToString(hashRequest["timestamp"]);
                                sSignature = Convert.ToString(hashRequest["signature"]);
                            }
                            // {0} is filled with "hd" or "sd"; the clip id, time and signature are
                            // the same for both.
                            string sUriFormat = "http://" + baseUrl + "/play_redirect?quality={0}&codecs=h264&clip_id=" + VideoId + "&time=" + sTimeStamp + "&sig=" + sSignature + "&type=html5_desktop_embed";
                            if (bIncludeHD)
                            {
                                downloadUrl = string.Format(sUriFormat, "hd");
                                // Vimeo rows use fixed labels: hd as hd720 with 720, sd as large
                                // with 480.
                                oTable.Rows.Add(downloadUrl, "mp4", "hd720", 720);
                            }
                            sOriginalUrl = string.Format(sUriFormat, "sd");
                            oTable.Rows.Add(sOriginalUrl, "mp4", "large", 480);
                        }
                    }
                    hashJsonBody.Clear();
                    hashJsonBody = null;
                    if (oTable.Rows.Count > 0)
                    {
                        if (string.IsNullOrEmpty(m_QualityWithoutSpace))
                        {
                            m_QualityWithoutSpace = Regex.Replace(m_Quality, "[ ]", "");
                        }
                        string sDownUrl = string.Empty;
                        string sVideoType = string.Empty;

                        if (oTable.Rows.Count > 0)
                        {
                            // A single row is used whatever the quality; sVideoType then stays
                            // empty, so the file name gets no extension.
                            if (oTable.Rows.Count == 1)
                            {
                                sDownUrl = Convert.ToString(oTable.Rows[0].ItemArray[0]);
                            }
                            else
                            {
                                string sSelectedQualityLower = m_QualityWithoutSpace.ToLower();
                                // Requested qualities map onto the two rows: highres, hd1080 and
                                // hd720 pick hd720; large, medium and small pick large; anything
                                // else, such as bestavailable, goes to GetDownloadUrl as given.
                                if (sSelectedQualityLower == "highres" || sSelectedQualityLower == "hd1080" || sSelectedQualityLower == "hd720")
                                {
                                    sDownUrl = GetDownloadUrl(oTable, "hd720", ref sVideoType);
                                }
                                else if (sSelectedQualityLower == "large" || sSelectedQualityLower == "medium" || sSelectedQualityLower == "small")
                                {
                                    sDownUrl = GetDownloadUrl(oTable, "large", ref sVideoType);
                                }
                                else
                                {
                                    sDownUrl = GetDownloadUrl(oTable, m_QualityWithoutSpace, ref sVideoType);
                                }
                            }
                        }


                        if (string.IsNullOrEmpty(sDownUrl))
                        {
                            if (QualityNotAvailable != null)
                            {
                                string sSelectedQuality = m_QualityWithoutSpace;
                                if (oTable != null && oTable.Rows.Count > 0)
                                {
                                    QualityNotAvailable(this, oTable, ref sSelectedQuality);
                                    m_QualityWithoutSpace = Regex.Replace(sSelectedQuality, "[ ]", "");
                                    sDownUrl = GetDownloadUrl(oTable, m_QualityWithoutSpace, ref sVideoType);
                                }
                                else
                                {
                                    m_DownloadState = enumDownloadState.ErrorOccured;
                                    Exception oExError = new Exception(Resources.VideoDownload_ErrorOccured);
                                    if (DownloadError != null)
                                    {
                                        DownloadError(this, oExError);
                                    }
                                    return;
                                }
                            }
                        }
                        // sVideoType holds the extension from GetDownloadUrl, such as ".mp4", or
                        // is empty when the single-row path was taken.
                        sTitle = Path.Combine(m_Location, sTitle + "_" + m_QualityWithoutSpace + sVideoType);
                        sTitle = GetUniqueFileName(sTitle);

                        m_DownloadUrl = sDownUrl;
                        if (!string.IsNullOrEmpty(m_DownloadFileName) & m_Resume)
                        {
                            m_FileName = m_DownloadFileName;
                        }
                        else
                        {
                            m_FileName = m_DownloadFileName = sTitle;
                        }
                        m_VideoTitle = sVideoTitle;
                        m_DownloadState = enumDownloadState.Downloading;
                        SaveDetail();
                        if (DownloadStarted != null)
                        {
                            DownloadStarted(this, sVideoTitle, m_ImagePath);
                        }
                        Start();
                    }

                }
                catch (Exception oEx)
                {
                    // Failures after the configuration fetch are only logged, with no state change
                    // and no event.
                    oErrorLog.Write("StartDownloadVimeo", oEx.Message);
                }
            }
        }
        /// <summary>
        /// Fetches the page, reads og:title, and parses a sequence JSON string into rows for up to
        /// five qualities, all labelled mp4. The JSON path is: first sequence element, its
        /// layerList, the first entry's sequenceList, the item named main, its layerList, the item
        /// named video, and that item's param. Selection, naming and start match the other
        /// routines, and errors after the fetch are only logged.
        /// </summary>
        void StartDownloadDailyMotion_old()
        {
            // First looks for the ("sequence", "...") call form, then for a plain "sequence":
            // "..." pair.
            string sPattern = "\\(\"sequence\",[ :]{1,}\"(.*?)\"\\)";
            string sVideoTitle = string.Empty;
            string sLdURL = string.Empty;
            string sSdURL = string.Empty;
            string sHqURL = string.Empty;
            string shd1080 = string.Empty;
            string shd720 = string.Empty;
            string sTitle = string.Empty;
            try
            {
                HttpWebRequest httpWebRequest = null;
                HttpWebResponse httpWebResponse = null;
                httpWebRequest = (HttpWebRequest)WebRequest.Create(m_Videourl);
                if (m_UseProxy)
                {
                    WebProxy wp = new WebProxy(m_Address, m_Port);
                    httpWebRequest.Proxy = wp;
                }
                httpWebResponse = (HttpWebResponse)httpWebRequest.GetResponse();
                StreamReader sr = new StreamReader(httpWebResponse.GetResponseStream(), Encoding.Default);
                strSource = sr.ReadToEnd();
            }
            catch (Exception oEx)
            {
                oErrorLog.Write("StartDownloadVimeo|DownloadString", oEx.Message);

                m_DownloadState = enumDownloadState.ErrorOccured;
                if (DownloadError != null)
                {
                    DownloadError(this, oEx);
                }
                SaveDetail();
                return;
            }
            try
            {
                if (m_DownloadState == enumDownloadState.ErrorOccured)
                {
                    return;
                }
                string sDownloadUrl = string.Empty;
                Match oMatch = Regex.Match(strSource, "<meta property=\"og:title\" content=\"(.*?)\"[ ]{0,}[/]{0,1}>", RegexOptions.IgnoreCase);

                sTitle = string.Empty;
                if (oMatch != null)
                {
                    sTitle = HttpUtility.HtmlDecode(oMatch.Groups[1].ToString());
                    m_VideoTitle = sVideoTitle = sTitle;
                    string sInvalid = new string(Path.GetInvalidFileNameChars());
                    sTitle = Regex.Replace(sTitle, "[" + Regex.Escape(sInvalid) + "]", "");
                }
                oMatch = Regex.Match(strSource, sPattern, RegexOptions.IgnoreCase);
                if (oMatch == null || string.IsNullOrEmpty(oMatch.Value))
                {
                    sPattern = "\"sequence\"[ :]{1,}\"(.*?)\"";
                    oMatch = Regex.Match(strSource, sPattern, RegexOptions.IgnoreCase);
                }
                if (oMatch != null && !string.IsNullOrEmpty(oMatch.Value))
                {
                    string sEscapedJson = oMatch.Groups[1].Value;
                    // The captured value is percent-encoded JSON; unescaping gives the text the
                    // JSON decoder reads.
                    string sJSon = Uri.UnescapeDataString(sEscapedJson);

                    object json = cJson.JsonDecode(sJSon);
                    ArrayList oArrayList = null;
                    // The root is either an object whose sequence member holds the array, or the
                    // array itself.
                    if (json.GetType() == typeof(Hashtable))
                    {
                        Hashtable sequence = (Hashtable)json;
                        oArrayList = (ArrayList)sequence["sequence"];
                    }
                    else
                    {
                        oArrayList = (ArrayList)json;
                    }


                    Hashtable oHashBody = (Hashtable)oArrayList[0];
                    foreach (DictionaryEntry oObj in oHashBody)
                    {
                        if (Convert.ToString(oObj.Key) == "layerList")
                        {
                            ArrayList oArrayListLayerList = (ArrayList)oObj.Value;
                            Hashtable oHash = (Hashtable)oArrayListLayerList[0];
                            if (oHash.Contains("sequenceList"))
                            {
                                ArrayList oArrayListSequenceList = (ArrayList)oHash["sequenceList"];
                                foreach (object oSequenceItem in oArrayListSequenceList)
                                {
                                    Hashtable oHashTemp = (Hashtable)oSequenceItem;
                                    if (oHashTemp.ContainsKey("name") && Convert.ToString(oHashTemp["name"]) == "main" && oHashTemp.ContainsKey("layerList"))
                                    {
                                        ArrayList oArrayLayerList = (ArrayList)oHashTemp["layerList"];
                                        foreach (Object oVideoLayerList in oArrayLayerList)
                                        {
                                            Hashtable oHashTemp1 = (Hashtable)oVideoLayerList;
                                            if (oHashTemp1.ContainsKey("name") && Convert.ToString(oHashTemp1["name"]) == "video" && oHashTemp1.ContainsKey("param"))
                                            {
                                                Hashtable oHashTemp2 = (Hashtable)oHashTemp1["param"];
                                                if (oHashTemp2.ContainsKey("ldURL"))
                                                {
                                                    sLdURL = Convert.ToString(oHashTemp2["ldURL"]);
                                                }
                                                if (oHashTemp2.ContainsKey("sdURL"))
                                                {
                                                    sSdURL = Convert.ToString(oHashTemp2["sdURL"]);
                                                }
                                                if (oHashTemp2.ContainsKey("hqURL"))
                                                {
                                                    sHqURL = Convert.ToString(oHashTemp2["hqURL"]);
                                                }
                                                if (oHashTemp2.ContainsKey("hd1080URL"))
                                                {
                                                    shd1080 = Convert.ToString(oHashTemp2["hd1080URL"]);
                                                }
                                                if (oHashTemp2.ContainsKey("hd720URL"))
                                                {
                                                    shd720 = Convert.ToString(oHashTemp2["hd720URL"]);
                                                }
                                                // Rows are added from the highest quality down, each
                                                // with a fixed key and height: hd1080, hd720, large
                                                // for hq, medium for sd, and small for ld.
                                                if (!string.IsNullOrEmpty(shd1080))
                                                {
                                                    oTable.Rows.Add(shd1080, "mp4", "hd1080", 1080);
                                                }
                                                if (!string.IsNullOrEmpty(shd720))
                                                {
                                                    oTable.Rows.Add(shd720, "mp4", "hd720", 720);
                                                }
                                                if (!string.IsNullOrEmpty(sHqURL))
                                                {
                                                    oTable.Rows.Add(sHqURL, "mp4", "large", 480);
                                                }
                                                if (!string.IsNullOrEmpty(sSdURL))
                                                {
                                                    oTable.Rows.Add(sSdURL, "mp4", "medium", 360);
                                                }
                                                if (!string.IsNullOrEmpty(sLdURL))
                                                {
                                                    oTable.Rows.Add(sLdURL, "mp4", "small", 240);
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }

                }
                if (oTable.Rows.Count > 0)
                {
                    if (string.IsNullOrEmpty(m_QualityWithoutSpace))
                    {
                        m_QualityWithoutSpace = Regex.Replace(m_Quality, "[ ]", "");
                    }
                    string sFileType = string.Empty;
                    if (oTable.Rows.Count > 0)
                    {
                        sDownloadUrl = GetDownloadUrl(oTable, m_QualityWithoutSpace, ref sFileType);
                    }

                    if (string.IsNullOrEmpty(sDownloadUrl))
                    {
                        if (QualityNotAvailable != null)
                        {
                            string sSelectedQuality = m_QualityWithoutSpace;
                            if (oTable != null && oTable.Rows.Count > 0)
                            {
                                QualityNotAvailable(this, oTable, ref sSelectedQuality);
                                m_QualityWithoutSpace = Regex.Replace(sSelectedQuality, "[ ]", "");
                                sDownloadUrl = GetDownloadUrl(oTable, m_QualityWithoutSpace, ref sFileType);
                            }
                            else
                            {
                                m_DownloadState = enumDownloadState.ErrorOccured;
                                Exception oExError = new Exception(Resources.VideoDownload_ErrorOccured);
                                if (DownloadError != null)
                                {
                                    DownloadError(this, oExError);
                                }
                                return;
                            }
                        }
                    }
                    sTitle = Path.Combine(m_Location, sTitle + "_" + m_QualityWithoutSpace + sFileType);
                    sTitle = GetUniqueFileName(sTitle);

                    m_DownloadUrl = sDownloadUrl;
                    if (!string.IsNullOrEmpty(m_DownloadFileName) & m_Resume)
                    {
                        m_FileName = m_DownloadFileName;
                    }
                    else
                    {
                        m_FileName = m_DownloadFileName = sTitle;
                    }
                    m_VideoTitle = sVideoTitle;
                    m_DownloadState = enumDownloadState.Downloading;
                    SaveDetail();
                    if (DownloadStarted != null)
                    {
                        DownloadStarted(this, sVideoTitle, m_ImagePath);
                    }
                    Start();
                }
            }
            catch (Exception oEx)
            {
                oErrorLog.Write("StartDownloadDailyMotion", oEx.Message);
            }

        }

        /// <summary>
        /// Fetches the embed page for a Dailymotion address and parses its info object for h264
        /// stream addresses in up to five qualities. The title comes from og:title, then from the
        /// title element, then from the JSON title. Selection, naming and start match the other
        /// routines, and failures after the fetch are only logged.
        /// </summary>
        void StartDownloadDailyMotion()
        {
            // Captures the object after "info =" up to the first "}}", so the object must end with
            // two closing braces at that point.
            string sPattern = @"info[ ]{0,1}=[ ]{0,1}(\{.*?\}\})";

            string sVideoTitle = string.Empty;
            string sLdURL = string.Empty;
            string sSdURL = string.Empty;
            string sHqURL = string.Empty;
            string shd1080 = string.Empty;
            string shd720 = string.Empty;
            string sTitle = string.Empty;
            try
            {
                HttpWebRequest httpWebRequest = null;
                HttpWebResponse httpWebResponse = null;
                // The whole address is lowercased, path included, and "/embed" is inserted right
                // after the domain name unless the address already has it.
                string sEmbedUrl = m_Videourl.ToLower();
                if (!sEmbedUrl.Contains("dailymotion.com/embed"))
                {
                    sEmbedUrl = sEmbedUrl.Replace("dailymotion.com", "dailymotion.com/embed");
                }
                httpWebRequest = (HttpWebRequest)WebRequest.Create(sEmbedUrl);
                if (m_UseProxy)
                {
                    WebProxy wp = new WebProxy(m_Address, m_Port);
                    httpWebRequest.Proxy = wp;
                }
                httpWebResponse = (HttpWebResponse)httpWebRequest.GetResponse();
                StreamReader sr = new StreamReader(httpWebResponse.GetResponseStream(), Encoding.Default);
                strSource = sr.ReadToEnd();
            }
            catch (Exception oEx)
            {
                oErrorLog.Write("StartDownloadDailyMotion|DownloadString", oEx.Message);

                m_DownloadState = enumDownloadState.ErrorOccured;
                if (DownloadError != null)
                {
                    DownloadError(this, oEx);
                }
                SaveDetail();
                return;
            }
            try
            {
                if (m_DownloadState == enumDownloadState.ErrorOccured)
                {
                    return;
                }

                string sDownloadUrl = string.Empty;
                Match oMatch = Regex.Match(strSource, "<meta property=\"og:title\" content=\"(.*?)\"[ ]{0,}[/]{0,1}>", RegexOptions.IgnoreCase);

                sTitle = string.Empty;
                // If og:title is missing, the title element is used instead.
                if (oMatch == null || string.IsNullOrEmpty(oMatch.Value))
                {
                    oMatch = Regex.Match(strSource, "<title>(.*?)</title>", RegexOptions.IgnoreCase);
                }
                if (oMatch != null)
                {
                    sTitle = HttpUtility.HtmlDecode(oMatch.Groups[1].ToString());
                    m_VideoTitle = sVideoTitle = sTitle;
                    string sInvalid = new string(Path.GetInvalidFileNameChars());
                    sTitle = Regex.Replace(sTitle, "[" + Regex.Escape(sInvalid) + "]", "");
                }
                oMatch = Regex.Match(strSource, sPattern, RegexOptions.IgnoreCase);



                if (oMatch != null && !string.IsNullOrEmpty(oMatch.Value))
                {
                    string sJSon = oMatch.Groups[1].Value;



                    Hashtable oHashBody = (Hashtable)cJson.JsonDecode(sJSon);
                    // The JSON title is used only when neither tag gave one.
                    if (oHashBody.ContainsKey("title") && string.IsNullOrEmpty(sVideoTitle))
                    {
                        sTitle = HttpUtility.HtmlDecode(Convert.ToString(oHashBody["title"]));
                        m_VideoTitle = sVideoTitle = sTitle;
                        string sInvalid = new string(Path.GetInvalidFileNameChars());
                        sTitle = Regex.Replace(sTitle, "[" + Regex.Escape(sInvalid) + "]", "");
                    }

                    // stream_h264_hd_url maps to hd720, hq to large, sd to medium and ld to small;
                    // hd1080 keeps its own key.
                    if (oHashBody.ContainsKey("stream_h264_ld_url"))
                    {
                        sLdURL = Convert.ToString(oHashBody["stream_h264_ld_url"]);
                    }
                    if (oHashBody.ContainsKey("stream_h264_sd_url"))
                    {
                        sSdURL = Convert.ToString(oHashBody["stream_h264_sd_url"]);
                    }
                    if (oHashBody.ContainsKey("stream_h264_hq_url"))
                    {
                        sHqURL = Convert.ToString(oHashBody["stream_h264_hq_url"]);
                    }
                    if (oHashBody.ContainsKey("stream_h264_hd1080_url"))
                    {
                        shd1080 = Convert.ToString(oHashBody["stream_h264_hd1080_url"]);
                    }
                    if (oHashBody.ContainsKey("stream_h264_hd_url"))
                    {
                        shd720 = Convert.ToString(oHashBody["stream_h264_hd_url"]);
                    }
                    if (!string.IsNullOrEmpty(shd1080))
                    {
                        oTable.Rows.Add(shd1080, "mp4", "hd1080", 1080);
                    }
                    if (!string.IsNullOrEmpty(shd720))
                    {
                        oTable.Rows.Add(shd720, "mp4", "hd720", 720);
                    }
                    if (!string.IsNullOrEmpty(sHqURL))
                    {
                        oTable.Rows.Add(sHqURL, "mp4", "large", 480);
                    }
                    if (!string.IsNullOrEmpty(sSdURL))
                    {
                        oTable.Rows.Add(sSdURL, "mp4", "medium", 360);
                    }
                    if (!string.IsNullOrEmpty(sLdURL))
                    {
                        oTable.Rows.Add(sLdURL, "mp4", "small", 240);
                    }

                }

                if (oTable.Rows.Count > 0)
                {
                    if (string.IsNullOrEmpty(m_QualityWithoutSpace))
                    {
                        m_QualityWithoutSpace = Regex.Replace(m_Quality, "[ ]", "");
                    }
                    string sFileType = string.Empty;
                    if (oTable.Rows.Count > 0)
                    {
                        sDownloadUrl = GetDownloadUrl(oTable, m_QualityWithoutSpace, ref sFileType);
                    }

                    if (string.IsNullOrEmpty(sDownloadUrl))
                    {
                        if (QualityNotAvailable != null)
                        {
                            string sSelectedQuality = m_QualityWithoutSpace;
                            if (oTable != null && oTable.Rows.Count > 0)
                            {
                                QualityNotAvailable(this, oTable, ref sSelectedQuality);
                                m_QualityWithoutSpace = Regex.Replace(sSelectedQuality, "[ ]", "");
                                sDownloadUrl = GetDownloadUrl(oTable, m_QualityWithoutSpace, ref sFileType);
                            }
                            else
                            {
                                m_DownloadState = enumDownloadState.ErrorOccured;
                                Exception oExError = new Exception(Resources.VideoDownload_ErrorOccured);
                                if (DownloadError != null)
                                {
                                    DownloadError(this, oExError);
                                }
                                return;
                            }
                        }
                    }
                    sTitle = Path.Combine(m_Location, sTitle + "_" + m_QualityWithoutSpace + sFileType);
                    sTitle = GetUniqueFileName(sTitle);

                    m_DownloadUrl = sDownloadUrl;
                    if (!string.IsNullOrEmpty(m_DownloadFileName) & m_Resume)
                    {
                        m_FileName = m_DownloadFileName;
                    }
                    else
                    {
                        m_FileName = m_DownloadFileName = sTitle;
                    }
                    m_VideoTitle = sVideoTitle;
                    m_DownloadState = enumDownloadState.Downloading;
                    SaveDetail();
                    if (DownloadStarted != null)
                    {
                        DownloadStarted(this, sVideoTitle, m_ImagePath);
                    }
                    Start();
                }
            }
            catch (Exception oEx)
            {
                oErrorLog.Write("StartDownloadDailyMotion", oEx.Message);
            }

        }
        /// <summary>
        /// Reads the mediadata value from a block inside an if-not-IE conditional comment,
        /// URL-decodes it to JSON, and builds a large row from MP4 and an hd720 row from
        /// highDefinitionMP4. Singleline lets the pattern cross line breaks between the comment and
        /// the value. Selection, naming and start match the other routines, and failures after the
        /// fetch are only logged.
        /// </summary>
        void StartDownloadMetacafe_old()
        {
            string sPattern = "<!--\\[if !IE\\]>.*?mediadata=(.*?)&";
            string sVideoTitle = string.Empty;

            try
            {
                HttpWebRequest httpWebRequest = null;
                HttpWebResponse httpWebResponse = null;
                httpWebRequest = (HttpWebRequest)WebRequest.Create(m_Videourl);
                httpWebRequest.UserAgent = "Mozilla/5.0";
                if (m_UseProxy)
                {
                    WebProxy wp = new WebProxy(m_Address, m_Port);
                    httpWebRequest.Proxy = wp;
                }
                httpWebResponse = (HttpWebResponse)httpWebRequest.GetResponse();
                StreamReader sr = new StreamReader(httpWebResponse.GetResponseStream(), Encoding.Default);
                strSource = sr.ReadToEnd();
            }
            catch (Exception oEx)
            {
                oErrorLog.Write("StartDownloadMetacafe|DownloadString", oEx.Message);

                m_DownloadState = enumDownloadState.ErrorOccured;
                if (DownloadError != null)
                {
                    DownloadError(this, oEx);
                }
                SaveDetail();
                return;
            }
            try
            {
                if (m_DownloadState == enumDownloadState.ErrorOccured)
                {
                    return;
                }

                string sTitle = string.Empty;
                Match oMatch = Regex.Match(strSource, sPattern, RegexOptions.IgnoreCase | RegexOptions.Singleline);
                if (oMatch != null && !string.IsNullOrEmpty(oMatch.Value) && oMatch.Groups.Count > 1)
                {
                    string sEncodedString = oMatch.Groups[1].Value;

                    string sJsonString = string.Empty;
                    if (!string.IsNullOrEmpty(sEncodedString))
                    {
                        sJsonString = HttpUtility.UrlDecode(sEncodedString);
                    }
                    if (!string.IsNullOrEmpty(sJsonString))
                    {
                        Hashtable oHashBody = (Hashtable)cJson.JsonDecode(sJsonString);
                        if (oHashBody != null)
                        {
                            oMatch = Regex.Match(strSource, "<meta name=\"title\" content=\"(.*?)\"[ ]{0,}(>|/>)", RegexOptions.IgnoreCase);

                            if (oMatch != null)
                            {
                                sTitle = HttpUtility.HtmlDecode(oMatch.Groups[1].ToString());
                                m_VideoTitle = sVideoTitle = sTitle;
                                string sInvalid = new string(Path.GetInvalidFileNameChars());
                                sTitle = Regex.Replace(sTitle, "[" + Regex.Escape(sInvalid) + "]", "");
                            }
                            string sDownloadUrlTemp = string.Empty;
                            string sDownloadUrlTemp1 = string.Empty;
                            if (oHashBody.ContainsKey("MP4"))
                            {
                                Hashtable oHash = (Hashtable)oHashBody["MP4"];
                                string sMediaURL = string.Empty;
                                string sKey = string.Empty;
                                string sKeyType = string.Empty;

                                if (oHash.ContainsKey("mediaURL"))
                                {
                                    sMediaURL = Convert.ToString(oHash["mediaURL"]);
                                }
                                // The key comes from a direct key member, or else from the access
                                // list, where the last entry with both key and value wins: its
                                // value becomes the key and its key the parameter name.
                                if (oHash.ContainsKey("key"))
                                {
                                    sKey = Convert.ToString(oHash["key"]);
                                }
                                else if (oHash.ContainsKey("access"))
                                {
                                    ArrayList arrList = (ArrayList)oHash["access"];
                                    if (arrList.Count > 0)
                                    {
                                        foreach (object oObj in arrList)
                                        {
                                            if (oObj != null)
                                            {
                                                Hashtable oHashTemp = (Hashtable)oObj;
                                                if (oHashTemp.ContainsKey("key") && oHashTemp.ContainsKey("value"))
                                                {
                                                    sKey = Convert.ToString(oHashTemp["value"]);
                                                    sKeyType = Convert.ToString(oHashTemp["key"]);
                                                }
                                            }
                                        }
                                    }
                                }

                                if (!string.IsNullOrEmpty(sMediaURL) && !string.IsNullOrEmpty(sKey))
                                {
                                    // Builds mediaURL, "?", parameter name, "=" and key: mediaURL
                                    // "M" with access entry key "k" and value "v" gives "M?k=v".
                                    sDownloadUrlTemp = string.Format("{0}?{2}={1}", sMediaURL, sKey, sKeyType);
                                    oTable.Rows.Add(sDownloadUrlTemp, "mp4", "large", 480);
                                }
                            }
                            if (oHashBody.ContainsKey("highDefinitionMP4"))
                            {
                                Hashtable oHash = (Hashtable)oHashBody["highDefinitionMP4"];
                                string sMediaURL = string.Empty;
                                string sKey = string.Empty;
                                string sKeyType = string.Empty;

                                if (oHash.ContainsKey("mediaURL"))
                                {
                                    sMediaURL = Convert.ToString(oHash["mediaURL"]);
                                }
                                if (oHash.ContainsKey("key"))
                                {
                                    sKey = Convert.ToString(oHash["key"]);
                                }
                                else if (oHash.ContainsKey("access"))
                                {
                                    ArrayList arrList = (ArrayList)oHash["access"];
                                    if (arrList.Count > 0)
                                    {
                                        foreach (object oObj in arrList)
                                        {
                                            if (oObj != null)
                                            {
                                                Hashtable oHashTemp = (Hashtable)oObj;
                                                if (oHashTemp.ContainsKey("key") && oHashTemp.ContainsKey("value"))
                                                {
                                                    sKey = Convert.ToString(oHashTemp["value"]);
                                                    sKeyType = Convert.ToString(oHashTemp["key"]);
                                                }
                                            }
                                        }
                                    }
                                }

                                if (!string.IsNullOrEmpty(sMediaURL) && !string.IsNullOrEmpty(sKey))
                                {
                                    sDownloadUrlTemp1 = string.Format("{0}?{2}={1}", sMediaURL, sKey, sKeyType);
                                    oTable.Rows.Add(sDownloadUrlTemp1, "mp4", "hd720", 720);
                                }
                            }
                            oHashBody.Clear();
                            oHashBody = null;
                        }
                    }

                }
                if (oTable.Rows.Count > 0)
                {
                    if (string.IsNullOrEmpty(m_QualityWithoutSpace))
                    {
                        m_QualityWithoutSpace = Regex.Replace(m_Quality, "[ ]", "");
                    }
                    string sDownUrl = string.Empty;
                    string sVideoType = string.Empty;

                    if (oTable.Rows.Count > 0)
                    {
                        if (oTable.Rows.Count == 1)
                        {
                            sDownUrl = Convert.ToString(oTable.Rows[0].ItemArray[0]);
                        }
                        else
                        {
                            string sSelectedQualityLower = m_QualityWithoutSpace.ToLower();
                            if (sSelectedQualityLower == "highres" || sSelectedQualityLower == "hd1080" || sSelectedQualityLower == "hd720")
                            {
                                sDownUrl = GetDownloadUrl(oTable, "hd720", ref sVideoType);
                            }
                            else if (sSelectedQualityLower == "large" || sSelectedQualityLower == "medium" || sSelectedQualityLower == "small")
                            {
                                sDownUrl = GetDownloadUrl(oTable, "large", ref sVideoType);
                            }
                            else
                            {
                                sDownUrl = GetDownloadUrl(oTable, m_QualityWithoutSpace, ref sVideoType);
                            }
                        }


                    }
                    if (string.IsNullOrEmpty(sDownUrl))
                    {
                        if (QualityNotAvailable != null)
                        {
                            string sTempVideoQuality = m_QualityWithoutSpace;
                            if (oTable != null && oTable.Rows.Count > 0)
                            {
                                QualityNotAvailable(this, oTable, ref sTempVideoQuality);
                                m_QualityWithoutSpace = Regex.Replace(sTempVideoQuality, "[ ]", "");
                                sDownUrl = GetDownloadUrl(oTable, m_QualityWithoutSpace, ref sVideoType);
                            }
                            else
                            {
                                m_DownloadState = enumDownloadState.ErrorOccured;
                                Exception oExError = new Exception(Resources.VideoDownload_ErrorOccured);
                                if (DownloadError != null)
                                {
                                    DownloadError(this, oExError);
                                }
                                return;
                            }
                        }
                    }
                    sTitle = Path.Combine(m_Location, sTitle + "_" + m_QualityWithoutSpace + sVideoType);
                    sTitle = GetUniqueFileName(sTitle);

                    m_DownloadUrl = sDownUrl;
                    if (!string.IsNullOrEmpty(m_DownloadFileName) & m_Resume)
                    {
                        m_FileName = m_DownloadFileName;
                    }
                    else
                    {
                        m_FileName = m_DownloadFileName = sTitle;
                    }
                    m_VideoTitle = sVideoTitle;
                    m_DownloadState = enumDownloadState.Downloading;
                    SaveDetail();
                    if (DownloadStarted != null)
                    {
                        DownloadStarted(this, sVideoTitle, m_ImagePath);
                    }
                    Start();
                }
            }
            catch (Exception oEx)
            {
                oErrorLog.Write("StartDownloadMetacafe", oEx.Message);
            }

        }

        /// <summary>
        /// Reads the flashVarsCache object from a Metacafe page. If it names a YouTube item (affID
        /// "yt"), the work passes to StartDownloadYoutube with a watch address built from itemID.
        /// Otherwise the URL-decoded mediaData member, or the whole object when that member is
        /// missing, is parsed for MP4 and highDefinitionMP4 entries, which become large and hd720
        /// rows.
        /// </summary>
        void StartDownloadMetacafe()
        {
            // Captures the object up to the first "};", which must be the one that closes
            // flashVarsCache.
            string sPattern = @"flashVarsCache[ ]{0,}=[ ]{0,}(\{.*?\});";
            string sVideoTitle = string.Empty;

            try
            {
                HttpWebRequest httpWebRequest = null;
                HttpWebResponse httpWebResponse = null;
                httpWebRequest = (HttpWebRequest)WebRequest.Create(m_Videourl);
                httpWebRequest.UserAgent = "Mozilla/5.0";
                if (m_UseProxy)
                {
                    WebProxy wp = new WebProxy(m_Address, m_Port);
                    httpWebRequest.Proxy = wp;
                }
                httpWebResponse = (HttpWebResponse)httpWebRequest.GetResponse();
                StreamReader sr = new StreamReader(httpWebResponse.GetResponseStream(), Encoding.Default);
                strSource = sr.ReadToEnd();
            }
            catch (Exception oEx)
            {
                oErrorLog.Write("StartDownloadMetacafe|DownloadString", oEx.Message);

                m_DownloadState = enumDownloadState.ErrorOccured;
                if (DownloadError != null)
                {
                    DownloadError(this, oEx);
                }
                SaveDetail();
                return;
            }
            try
            {
                if (m_DownloadState == enumDownloadState.ErrorOccured)
                {
                    return;
                }

                string sTitle = string.Empty;
                Match oMatch = Regex.Match(strSource, sPattern, RegexOptions.IgnoreCase | RegexOptions.Singleline);
                if (oMatch != null && !string.IsNullOrEmpty(oMatch.Value) && oMatch.Groups.Count > 1)
                {
                    string sEncodedString = oMatch.Groups[1].Value;

                    string sJsonString = string.Empty;
                    if (!string.IsNullOrEmpty(sEncodedString))
                    {
                        sJsonString = sEncodedString;
                    }
                    if (!string.IsNullOrEmpty(sJsonString))
                    {
                        string sMediaData = sJsonString;
                        Hashtable oHashBody = (Hashtable)cJson.JsonDecode(sJsonString);
                        if (oHashBody != null)
                        {
                            if (oHashBody.ContainsKey("affID") && oHashBody["affID"] != null)
                            {
                                string sAffID = Convert.ToString(oHashBody["affID"]);
                                if (!string.IsNullOrEmpty(sAffID) && sAffID == "yt" && oHashBody.ContainsKey("itemID") && oHashBody["itemID"] != null)
                                {
                                    string sItemID = Convert.ToString(oHashBody["itemID"]);
                                    if (!string.IsNullOrEmpty(sItemID))
                                    {                                        
                                        string sYoutubeUrl = "http://www.youtube.com/watch?v=" + sItemID;
                                        // The YouTube routine fetches, selects and starts the
                                        // download itself, so this routine returns right after it.
                                        StartDownloadYoutube(sYoutubeUrl);
                                        return;
                                    }
                                }
                            }
                            if (oHashBody.ContainsKey("mediaData") && oHashBody["mediaData"] != null)
                            {
                                // mediaData is URL-encoded JSON held inside the outer JSON.
                                sMediaData = Convert.ToString(oHashBody["mediaData"]);
                                sMediaData = HttpUtility.UrlDecode(sMediaData);
                            }
                        }
                        // Without mediaData, sMediaData still holds the outer JSON, which is then
                        // parsed again as the media data.
                        Hashtable oHashBodyMedia = (Hashtable)cJson.JsonDecode(sMediaData);
                        if (oHashBodyMedia != null)
                        {
                            oMatch = Regex.Match(strSource, "<meta name=\"title\" content=\"(.*?)\"[ ]{0,}(>|/>)", RegexOptions.IgnoreCase);

                            if (oMatch != null)
                            {
                                sTitle = HttpUtility.HtmlDecode(oMatch.Groups[1].ToString());
                                m_VideoTitle = sVideoTitle = sTitle;
                                string sInvalid = new string(Path.GetInvalidFileNameChars());
                                sTitle = Regex.Replace(sTitle, "[" + Regex.Escape(sInvalid) + "]", "");
                            }
                            string sDownloadUrlTemp = string.Empty;
                            string sDownloadUrlTemp1 = string.Empty;
                            if (oHashBodyMedia.ContainsKey("MP4"))
                            {
                                Hashtable oHash = (Hashtable)oHashBodyMedia["MP4"];
                                string sMediaURL = string.Empty;
                                string sKey = string.Empty;
                                string sKeyType = string.Empty;

                                if (oHash.ContainsKey("mediaURL"))
                                {
                                    sMediaURL = Convert.ToString(oHash["mediaURL"]);
                                }
                                if (oHash.ContainsKey("key"))
                                {
                                    sKey = Convert.ToString(oHash["key"]);
                                }
                                else if (oHash.ContainsKey("access"))
                                {
                                    ArrayList arrList = (ArrayList)oHash["access"];
                                    if (arrList.Count > 0)
                                    {
                                        foreach (object oObj in arrList)
                                        {
                                            if (oObj != null)
                                            {
                                                Hashtable oHashTemp = (Hashtable)oObj;
                                                if (oHashTemp.ContainsKey("key") && oHashTemp.ContainsKey("value"))
                                                {
                                                    sKey = Convert.ToString(oHashTemp["value"]);
                                                    sKeyType = Convert.ToString(oHashTemp["key"]);
                                                }
                                            }
                                        }
                                    }
                                }

                                if (!string.IsNullOrEmpty(sMediaURL) && !string.IsNullOrEmpty(sKey))
                                {
                                    // Same address form as the old routine: mediaURL, "?", the
                                    // access entry's key, "=", and its value.
                                    sDownloadUrlTemp = string.Format("{0}?{2}={1}", sMediaURL, sKey, sKeyType);
                                    oTable.Rows.Add(sDownloadUrlTemp, "mp4", "large", 480);
                                }
                            }
                            if (oHashBodyMedia.ContainsKey("highDefinitionMP4"))
                            {
                                Hashtable oHash = (Hashtable)oHashBodyMedia["highDefinitionMP4"];
                                string sMediaURL = string.Empty;
                                string sKey = string.Empty;
                                string sKeyType = string.Empty;

                                if (oHash.ContainsKey("mediaURL"))
                                {
                                    sMediaURL = Convert.ToString(oHash["mediaURL"]);
                                }
                                if (oHash.ContainsKey("key"))
                                {
                                    sKey = Convert.ToString(oHash["key"]);
                                }
                                else if (oHash.ContainsKey("access"))
                                {
                                    ArrayList arrList = (ArrayList)oHash["access"];
                                    if (arrList.Count > 0)
                                    {
                                        foreach (object oObj in arrList)
                                        {
                                            if (oObj != null)
                                            {
                                                Hashtable oHashTemp = (Hashtable)oObj;
                                                if (oHashTemp.ContainsKey("key") && oHashTemp.ContainsKey("value"))
                                                {
                                                    sKey = Convert.ToString(oHashTemp["value"]);
                                                    sKeyType = Convert.ToString(oHashTemp["key"]);
                                                }
                                            }
                                        }
                                    }
                                }

                                if (!string.IsNullOrEmpty(sMediaURL) && !string.IsNullOrEmpty(sKey))
                                {
                                    sDownloadUrlTemp1 = string.Format("{0}?{2}={1}", sMediaURL, sKey, sKeyType);
                                    oTable.Rows.Add(sDownloadUrlTemp1, "mp4", "hd720", 720);
                                }
                            }
                            oHashBodyMedia.Clear();
                            oHashBodyMedia = null;
                        }
                    }

                }
                if (oTable.Rows.Count > 0)
                {
                    if (string.IsNullOrEmpty(m_QualityWithoutSpace))
                    {
                        m_QualityWithoutSpace = Regex.Replace(m_Quality, "[ ]", "");
                    }
                    string sDownUrl = string.Empty;
                    string sVideoType = string.Empty;

                    if (oTable.Rows.Count > 0)
                    {
                        // A single row is used whatever the quality; sVideoType then stays empty
                        // and the file name has no extension.
                        if (oTable.Rows.Count == 1)
                        {
                            sDownUrl = Convert.ToString(oTable.Rows[0].ItemArray[0]);
                        }
                        else
                        {
                            string sSelectedQualityLower = m_QualityWithoutSpace.ToLower();
                            // Same mapping as for Vimeo: high qualities pick the hd720 row, low
                            // ones the large row, anything else goes to GetDownloadUrl as given.
                            if (sSelectedQualityLower == "highres" || sSelectedQualityLower == "hd1080" || sSelectedQualityLower == "hd720")
                            {
                                sDownUrl = GetDownloadUrl(oTable, "hd720", ref sVideoType);
                            }
                            else if (sSelectedQualityLower == "large" || sSelectedQualityLower == "medium" || sSelectedQualityLower == "small")
                            {
                                sDownUrl = GetDownloadUrl(oTable, "large", ref sVideoType);
                            }
                            else
                            {
                                sDownUrl = GetDownloadUrl(oTable, m_QualityWithoutSpace, ref sVideoType);
                            }
                        }


                    }
                    if (string.IsNullOrEmpty(sDownUrl))
                    {
                        if (QualityNotAvailable != null)
                        {
                            string sTempVideoQuality = m_QualityWithoutSpace;
                            if (oTable != null && oTable.Rows.Count > 0)
                            {
                                QualityNotAvailable(this, oTable, ref sTempVideoQuality);
                                m_QualityWithoutSpace = Regex.Replace(sTempVideoQuality, "[ ]", "");
                                sDownUrl = GetDownloadUrl(oTable, m_QualityWithoutSpace, ref sVideoType);
                            }
                            else
                            {
                                m_DownloadState = enumDownloadState.ErrorOccured;
                                Exception oExError = new Exception(Resources.VideoDownload_ErrorOccured);
                                if (DownloadError != null)
                                {
                                    DownloadError(this, oExError);
                                }
                                return;
                            }
                        }
                    }
                    sTitle = Path.Combine(m_Location, sTitle + "_" + m_QualityWithoutSpace + sVideoType);
                    sTitle = GetUniqueFileName(sTitle);

                    m_DownloadUrl = sDownUrl;
                    if (!string.IsNullOrEmpty(m_DownloadFileName) & m_Resume)
                    {
                        m_FileName = m_DownloadFileName;
                    }
                    else
                    {
                        m_FileName = m_DownloadFileName = sTitle;
                    }
                    m_VideoTitle = sVideoTitle;
                    m_DownloadState = enumDownloadState.Downloading;
                    SaveDetail();
                    if (DownloadStarted != null)
                    {
                        DownloadStarted(this, sVideoTitle, m_ImagePath);
                    }
                    Start();
                }
            }
            catch (Exception oEx)
            {
                oErrorLog.Write("StartDownloadMetacafe", oEx.Message);
            }

        }

        /// <summary>
        /// Reads highqual_src, lowqual_src, video_src and video_title from ["name","value"] pairs
        /// in the page and decodes each with DecodedUrl. highqual becomes large, video_src medium
        /// and lowqual small. Selection, naming and start match the other routines; with two or
        /// more rows the requested quality goes straight to GetDownloadUrl without mapping.
        /// </summary>
        void StartDownloadFacebook_old()
        {
            string sHDUrl = string.Empty;
            string sLowUrl = string.Empty;
            string sSDUrl = string.Empty;
            string sTitle = string.Empty;
            try
            {
                HttpWebRequest httpWebRequest = null;
                HttpWebResponse httpWebResponse = null;
                httpWebRequest = (HttpWebRequest)WebRequest.Create(m_Videourl);
                httpWebRequest.UserAgent = "Mozilla/5.0";
                if (m_UseProxy)
                {
                    WebProxy wp = new WebProxy(m_Address, m_Port);
                    httpWebRequest.Proxy = wp;
                }
                httpWebResponse = (HttpWebResponse)httpWebRequest.GetResponse();
                StreamReader sr = new StreamReader(httpWebResponse.GetResponseStream(), Encoding.Default);
                strSource = sr.ReadToEnd();

            }
            catch (Exception oEx)
            {
                oErrorLog.Write("StartDownloadFacebook|DownloadString", oEx.Message);

                m_DownloadState = enumDownloadState.ErrorOccured;
                if (DownloadError != null)
                {
                    DownloadError(this, oEx);
                }
                SaveDetail();
                return;
            }
            try
            {
                if (m_DownloadState == enumDownloadState.ErrorOccured)
                {
                    return;
                }
                string sVideoTitle = string.Empty;
                string sPattern = "\\[\"highqual_src\",\"(.*?)\"\\]";
                Match oMatch = Regex.Match(strSource, sPattern, RegexOptions.IgnoreCase);
                if (oMatch != null && !string.IsNullOrEmpty(oMatch.Value) && oMatch.Groups.Count > 1)
                {
                    sHDUrl = oMatch.Groups[1].Value;
                    sHDUrl = DecodedUrl(sHDUrl);
                }
                sPattern = "\\[\"lowqual_src\",\"(.*?)\"\\]";
                oMatch = Regex.Match(strSource, sPattern, RegexOptions.IgnoreCase);
                if (oMatch != null && !string.IsNullOrEmpty(oMatch.Value) && oMatch.Groups.Count > 1)
                {
                    sLowUrl = oMatch.Groups[1].Value;
                    sLowUrl = DecodedUrl(sLowUrl);
                }
                sPattern = "\\[\"video_src\",\"(.*?)\"\\]";
                oMatch = Regex.Match(strSource, sPattern, RegexOptions.IgnoreCase);
                if (oMatch != null && !string.IsNullOrEmpty(oMatch.Value) && oMatch.Groups.Count > 1)
                {
                    sSDUrl = oMatch.Groups[1].Value;
                    sSDUrl = DecodedUrl(sSDUrl);
                }

                sPattern = "\\[\"video_title\",\"(.*?)\"\\]";
                oMatch = Regex.Match(strSource, sPattern, RegexOptions.IgnoreCase);
                if (oMatch != null && !string.IsNullOrEmpty(oMatch.Value) && oMatch.Groups.Count > 1)
                {
                    sVideoTitle = oMatch.Groups[1].Value;
                    sVideoTitle = DecodedUrl(sVideoTitle);
                }

                if (!string.IsNullOrEmpty(sVideoTitle))
                {
                    // sTitle becomes the file-name-safe title. It is later replaced by the full
                    // output path.
                    sTitle = HttpUtility.HtmlDecode(sVideoTitle);
                    m_VideoTitle = sVideoTitle = sTitle;
                    string sInvalid = new string(Path.GetInvalidFileNameChars());
                    sTitle = Regex.Replace(sTitle, "[" + Regex.Escape(sInvalid) + "]", "");
                }
                if (!string.IsNullOrEmpty(sHDUrl))
                {
                    oTable.Rows.Add(sHDUrl, "mp4", "large", 480);
                }
                if (!string.IsNullOrEmpty(sSDUrl))
                {
                    oTable.Rows.Add(sSDUrl, "mp4", "medium", 360);
                }
                if (!string.IsNullOrEmpty(sLowUrl))
                {
                    oTable.Rows.Add(sLowUrl, "mp4", "small", 240);
                }
                if (oTable.Rows.Count > 0)
                {
                    if (string.IsNullOrEmpty(m_QualityWithoutSpace))
                    {
                        m_QualityWithoutSpace = Regex.Replace(m_Quality, "[ ]", "");
                    }
                    string sDownUrl = string.Empty;
                    string sVideoType = string.Empty;

                    if (oTable.Rows.Count > 0)
                    {
                        if (oTable.Rows.Count == 1)
                        {
                            sDownUrl = Convert.ToString(oTable.Rows[0].ItemArray[0]);
                        }
                        else
                        {
                            sDownUrl = GetDownloadUrl(oTable, m_QualityWithoutSpace, ref sVideoType);

                        }


                    }
                    if (string.IsNullOrEmpty(sDownUrl))
                    {
                        if (QualityNotAvailable != null)
                        {
                            string sTempVideoQuality = m_QualityWithoutSpace;
                            if (oTable != null && oTable.Rows.Count > 0)
                            {
                                QualityNotAvailable(this, oTable, ref sTempVideoQuality);
                                m_QualityWithoutSpace = Regex.Replace(sTempVideoQuality, "[ ]", "");
                                sDownUrl = GetDownloadUrl(oTable, m_QualityWithoutSpace, ref sVideoType);
                            }
                            else
                            {
                                m_DownloadState = enumDownloadState.ErrorOccured;
                                Exception oExError = new Exception(Resources.VideoDownload_ErrorOccured);
                                if (DownloadError != null)
                                {
                                    DownloadError(this, oExError);
                                }
                                return;
                            }
                        }
                    }
                    sTitle = Path.Combine(m_Location, sTitle + "_" + m_QualityWithoutSpace + sVideoType);
                    sTitle = GetUniqueFileName(sTitle);

                    m_DownloadUrl = sDownUrl;
                    if (!string.IsNullOrEmpty(m_DownloadFileName) & m_Resume)
                    {
                        m_FileName = m_DownloadFileName;
                    }
                    else
                    {
                        m_FileName = m_DownloadFileName = sTitle;
                    }
                    m_VideoTitle = sVideoTitle;
                    m_DownloadState = enumDownloadState.Downloading;
                    SaveDetail();
                    if (DownloadStarted != null)
                    {
                        DownloadStarted(this, sVideoTitle, m_ImagePath);
                    }
                    Start();
                }

            }
            catch (Exception oEx)
            {
                oErrorLog.Write("StartDownloadFacebook", oEx.Message);
            }
        }

        /// <summary>
        /// Reads the ["params","..."] value, decodes it into JSON and takes hd_src and sd_src from
        /// the video_data entries, the last non-null value of each winning. The title comes from
        /// the pageTitle element with the Facebook suffix removed. After the usual selection,
        /// naming and save, one request is made to the chosen address before Start.
        /// </summary>
        void StartDownloadFacebook()
        {
            string sHDUrl = string.Empty;
            string sLowUrl = string.Empty;
            string sSDUrl = string.Empty;
            string sTitle = string.Empty;
            try
            {
                HttpWebRequest httpWebRequest = null;
                HttpWebResponse httpWebResponse = null;
                httpWebRequest = (HttpWebRequest)WebRequest.Create(m_Videourl);
                httpWebRequest.UserAgent = "Mozilla/5.0";
                if (m_UseProxy)
                {
                    WebProxy wp = new WebProxy(m_Address, m_Port);
                    httpWebRequest.Proxy = wp;
                }
                httpWebResponse = (HttpWebResponse)httpWebRequest.GetResponse();
                StreamReader sr = new StreamReader(httpWebResponse.GetResponseStream(), Encoding.Default);
                strSource = sr.ReadToEnd();

            }
            catch (Exception oEx)
            {
                oErrorLog.Write("StartDownloadFacebook|DownloadString", oEx.Message);

                m_DownloadState = enumDownloadState.ErrorOccured;
                if (DownloadError != null)
                {
                    DownloadError(this, oEx);
                }
                SaveDetail();
                return;
            }
            try
            {
                if (m_DownloadState == enumDownloadState.ErrorOccured)
                {
                    return;
                }
                string sVideoTitle = string.Empty;
                // Captures the params value up to the first quote that is followed by "]".
                string sPattern = "\\[\"params\",\"(.*?)\\\"]";
                Match oMatch = Regex.Match(strSource, sPattern, RegexOptions.IgnoreCase);
                if (oMatch != null && !string.IsNullOrEmpty(oMatch.Value) && oMatch.Groups.Count > 1)
                {
                    string sEncodedValue = oMatch.Groups[1].Value;
                    string sDecodedValue = DecodedUrl(sEncodedValue);

                    Hashtable oHashBody = (Hashtable)cJson.JsonDecode(sDecodedValue);
                    if (oHashBody.ContainsKey("video_data"))
                    {
                        ArrayList arrList = (ArrayList)oHashBody["video_data"];
                        foreach (object obj in arrList)
                        {
                            Hashtable oTempHash = (Hashtable)obj;
                            if (oTempHash != null)
                            {
                                if (oTempHash.ContainsKey("hd_src") && oTempHash["hd_src"] != null)
                                {
                                    sHDUrl = Convert.ToString(oTempHash["hd_src"]);
                                }
                                if (oTempHash.ContainsKey("sd_src") && oTempHash["sd_src"] != null)
                                {
                                    sSDUrl = Convert.ToString(oTempHash["sd_src"]);
                                }
                            }
                        }
                    }
                }

                // The title is the text before "Facebook" in the pageTitle element, with pipes
                // removed and the rest trimmed: "My clip | Facebook" gives "My clip".
                sPattern = "<title id=\"pageTitle\">(.*?)Facebook</title>";
                oMatch = Regex.Match(strSource, sPattern, RegexOptions.IgnoreCase);
                if (oMatch != null && !string.IsNullOrEmpty(oMatch.Value) && oMatch.Groups.Count > 1)
                {
                    sVideoTitle = oMatch.Groups[1].Value;
                    sVideoTitle = DecodedUrl(sVideoTitle);
                    sVideoTitle = sVideoTitle.Replace("|", string.Empty);
                    sVideoTitle = sVideoTitle.Trim();
                }

                if (!string.IsNullOrEmpty(sVideoTitle))
                {
                    sTitle = HttpUtility.HtmlDecode(sVideoTitle);
                    m_VideoTitle = sVideoTitle = sTitle;
                    string sInvalid = new string(Path.GetInvalidFileNameChars());
                    sTitle = Regex.Replace(sTitle, "[" + Regex.Escape(sInvalid) + "]", "");
                }
                if (!string.IsNullOrEmpty(sHDUrl))
                {
                    // hd_src becomes the large row and sd_src the medium row.
                    oTable.Rows.Add(sHDUrl, "mp4", "large", 480);
                }
                if (!string.IsNullOrEmpty(sSDUrl))
                {
                    oTable.Rows.Add(sSDUrl, "mp4", "medium", 360);
                }
                if (!string.IsNullOrEmpty(sLowUrl))
                {
                    oTable.Rows.Add(sLowUrl, "mp4", "small", 240);
                }
                if (oTable.Rows.Count > 0)
                {
                    if (string.IsNullOrEmpty(m_QualityWithoutSpace))
                    {
                        m_QualityWithoutSpace = Regex.Replace(m_Quality, "[ ]", "");
                    }
                    string sDownUrl = string.Empty;
                    string sVideoType = string.Empty;

                    if (oTable.Rows.Count > 0)
                    {
                        if (oTable.Rows.Count == 1)
                        {
                            sDownUrl = Convert.ToString(oTable.Rows[0].ItemArray[0]);
                        }
                        else
                        {
                            sDownUrl = GetDownloadUrl(oTable, m_QualityWithoutSpace, ref sVideoType);

                        }


                    }
                    if (string.IsNullOrEmpty(sDownUrl))
                    {
                        if (QualityNotAvailable != null)
                        {
                            string sTempVideoQuality = m_QualityWithoutSpace;
                            if (oTable != null && oTable.Rows.Count > 0)
                            {
                                QualityNotAvailable(this, oTable, ref sTempVideoQuality);
                                m_QualityWithoutSpace = Regex.Replace(sTempVideoQuality, "[ ]", "");
                                sDownUrl = GetDownloadUrl(oTable, m_QualityWithoutSpace, ref sVideoType);
                            }
                            else
                            {
                                m_DownloadState = enumDownloadState.ErrorOccured;
                                Exception oExError = new Exception(Resources.VideoDownload_ErrorOccured);
                                if (DownloadError != null)
                                {
                                    DownloadError(this, oExError);
                                }
                                return;
                            }
                        }
                    }
                    sTitle = Path.Combine(m_Location, sTitle + "_" + m_QualityWithoutSpace + sVideoType);
                    sTitle = GetUniqueFileName(sTitle);

                    m_DownloadUrl = sDownUrl;
                    if (!string.IsNullOrEmpty(m_DownloadFileName) & m_Resume)
                    {
                        m_FileName = m_DownloadFileName;
                    }
                    else
                    {
                        m_FileName = m_DownloadFileName = sTitle;
                    }
                    m_VideoTitle = sVideoTitle;
                    m_DownloadState = enumDownloadState.Downloading;
                    SaveDetail();
                    if (DownloadStarted != null)
                    {
                        DownloadStarted(this, sVideoTitle, m_ImagePath);
                    }

                    // Before Start, one request goes to the chosen address through the proxy if
                    // one is set. Its response is not read, and any exception, including one from
                    // an empty address, is swallowed, so Start runs in every case.
                    HttpWebRequest httpWebRequest = null;
                    try
                    {

                        httpWebRequest = (HttpWebRequest)WebRequest.Create(m_DownloadUrl);

                        if (m_UseProxy)
                        {
                            WebProxy wp = new WebProxy(m_Address, m_Port);
                            httpWebRequest.Proxy = wp;
                        }

                        // The current user's default credentials go to the proxy alone, never to
                        // the host that the page names.
                        if (httpWebRequest.Proxy != null)
                        {
                            httpWebRequest.Proxy.Credentials = System.Net.CredentialCache.DefaultCredentials;
                        }
                        httpWebRequest.GetResponse();
                    }
                    catch (Exception)
                    {
                    }
                    Start();
                }

            }
            catch (Exception oEx)
            {
                oErrorLog.Write("StartDownloadFacebook", oEx.Message);
            }
        }

        private string DecodedUrl(string sUrl)
        {
            string sDecodedUrl = string.Empty;

            sDecodedUrl = HttpUtility.UrlDecode(sUrl.Replace(@"\u0025", "%"));

            return sDecodedUrl;
        }

        /// <summary>
        /// Match evaluator for \xHH escapes: group 1 holds two hex digits, read as a character code
        /// from 0 to 255, so "41" gives "A".
        /// </summary>
        private string DecodeHexEscape(Match oMatch)
        {
            string sReturn = string.Empty;
            sReturn = ((char)int.Parse(oMatch.Groups[1].Value, NumberStyles.HexNumber)).ToString();
            return sReturn;
        }
        /// <summary>
        /// Chooses the site routine by a substring of the lowercased address, testing youtube or
        /// youtu.be, then bing, vimeo, dailymotion, metacafe and facebook; the first hit wins. An
        /// address matching none returns with no event and leaves m_VideoWebsite unchanged. It runs
        /// on the thread DownloadVideo starts; routines that find a stream call Start, which moves
        /// the transfer to another thread.
        /// </summary>
        void StartDownload()
        {
            try
            {

                string sVideowebsite = m_Videourl.ToLower();

                if (sVideowebsite.Contains("youtube") || sVideowebsite.Contains("youtu.be"))
                {
                    // Set before the routine runs because DoWork reads it to decide on the user
                    // agent.
                    m_VideoWebsite = enumWebsite.Youtube;
                    StartDownloadYoutube();
                }
                else if (sVideowebsite.Contains("bing"))
                {
                    m_VideoWebsite = enumWebsite.Bing;
                    StartDownloadBing();
                }
                else if (sVideowebsite.Contains("vimeo"))
                {
                    m_VideoWebsite = enumWebsite.Vimeo;
                    StartDownloadVimeo();
                }
                else if (sVideowebsite.Contains("dailymotion"))
                {
                    m_VideoWebsite = enumWebsite.DailyMotion;
                    StartDownloadDailyMotion();
                }
                else if (sVideowebsite.Contains("metacafe"))
                {
                    m_VideoWebsite = enumWebsite.Metacafe;
                    StartDownloadMetacafe();
                }
                else if (sVideowebsite.Contains("facebook"))
                {
                    m_VideoWebsite = enumWebsite.Facebook;
                    StartDownloadFacebook();
                }
            }
            catch (Exception oEx)
            {
                oErrorLog.Write("StartDownload", oEx.Message);
            }
        }
        /// <summary>
        /// Marks the entry as history and saves it; a running transfer and the file on disk are
        /// left as they are.
        /// </summary>
        public void Remove()
        {
            m_History = true;
            SaveDetail();
        }

        /// <summary>
        /// Get Unique File name if the file is already exists...
        /// </summary>
        /// <param name="sFileName"></param>
        /// <returns></returns>
        private string GetUniqueFileName(string sFileName)
        {
            // Returns the path unchanged if no file exists there; otherwise it tries name_1,
            // name_2 and so on before the extension. With "clip.mp4" and "clip_1.mp4" present,
            // "clip_2.mp4" is returned. On an error the original path comes back.
            string sReturn = sFileName;
            try
            {
                string directory = Path.GetDirectoryName(sFileName);
                string filename = Path.GetFileNameWithoutExtension(sFileName);
                string extension = Path.GetExtension(sFileName);
                string pathName = sFileName;
                int count = 1;
                while (File.Exists(pathName))
                {
                    pathName = Path.Combine(directory, filename + "_" + count + extension);
                    count++;
                }

                sReturn = pathName;
            }
            catch (Exception oEx)
            {
                oErrorLog.Write("GetUniqueFileName", oEx.Message);
            }

            return sReturn;
        }

        /// <summary>
        /// Returns the address of the row for sSelectedValue in the preferred format and sets sType
        /// to its extension. Within the quality, mp4 beats m4v, x-flv and webm in that order; when
        /// several rows share a format the last one wins, and other subtypes are ignored. When
        /// nothing fits, the result is empty and sType keeps its value.
        /// </summary>
        private string GetDownloadUrl(DataTable oTable, string sSelectedValue, ref string sType)
        {
            string sReturn = string.Empty;

            try
            {
                string MP4DownUrl = string.Empty;
                string FLVDownUrl = string.Empty;
                string WEBMDownUrl = string.Empty;
                string M4VDownUrl = string.Empty;
                string sSelectedQuality = sSelectedValue;

                if (sSelectedQuality.ToLower() == "bestavailable")
                {
                    // "bestavailable", in any letter case, becomes the quality of the row with the
                    // highest sort number above zero: heights for most sites, format codes for
                    // Bing. Only that quality is then searched, so if its rows have no known
                    // format the result is empty even when a lower quality has one.
                    DataRow[] oRowsByResolution = oTable.Select("VideoResolutionNumber >0", "VideoResolutionNumber desc");
                    if (oRowsByResolution != null && oRowsByResolution.Length > 0)
                    {
                        sSelectedQuality = oRowsByResolution[0].ItemArray[2].ToString();
                    }
                }
                // The quality is placed inside quotes in a DataTable filter expression.
                DataRow[] oQualityRows = oTable.Select("VideoResolution='" + sSelectedQuality + "'");

                foreach (DataRow oRow in oQualityRows)
                {
                    if (oRow.ItemArray[1].ToString().ToLower() == "mp4")
                    {
                        MP4DownUrl = oRow.ItemArray[0].ToString();
                    }
                    else if (oRow.ItemArray[1].ToString().ToLower() == "x-flv")
                    {
                        FLVDownUrl = oRow.ItemArray[0].ToString();
                    }
                    else if (oRow.ItemArray[1].ToString().ToLower() == "webm")
                    {
                        WEBMDownUrl = oRow.ItemArray[0].ToString();
                    }
                    else if (oRow.ItemArray[1].ToString().ToLower() == "m4v")
                    {
                        M4VDownUrl = oRow.ItemArray[0].ToString();
                    }

                }
                if (!string.IsNullOrEmpty(MP4DownUrl))
                {
                    sReturn = MP4DownUrl;
                    sType = ".mp4";
                }
                else if (!string.IsNullOrEmpty(M4VDownUrl))
                {
                    sReturn = M4VDownUrl;
                    sType = ".m4v";
                }
                else if (!string.IsNullOrEmpty(FLVDownUrl))
                {
                    sReturn = FLVDownUrl;
                    sType = ".flv";
                }
                else if (!string.IsNullOrEmpty(WEBMDownUrl))
                {
                    sReturn = WEBMDownUrl;
                    sType = ".webm";
                }


            }
            catch (Exception oEx)
            {
                // A failure is logged and raised as DownloadError, and an empty address is
                // returned.
                oErrorLog.Write("GetDownloadUrl", oEx.Message);

                if (DownloadError != null)
                {
                    DownloadError(this, oEx);
                }
            }
            return sReturn;
        }

        /// <summary>
        /// Start the download...
        /// </summary>
        public void Start()
        {
            // Computes the resume offset and starts DoWork for m_DownloadUrl and m_FileName; both
            // must already be set, either by a site routine or by LoadDetail.
            try
            {
                m_StartPoint = 0;
                // Resuming needs both the flag and an existing file: a 1,048,576-byte partial file
                // gives offset 1048576 and later a Range of "bytes=1048576-". Without a file the
                // transfer starts at zero and the file is created anew.
                if (m_Resume && File.Exists(m_FileName))
                {
                    FileInfo oFileInfo = new FileInfo(m_FileName);
                    m_StartPoint = oFileInfo.Length;
                    oFileInfo = null;
                }


                Start(m_DownloadUrl, m_FileName, m_StartPoint);

            }
            catch (Exception oEx)
            {
                oErrorLog.Write("Start", oEx.Message);
            }

        }

        /// <summary>
        /// Start the download from a Url to a local file...
        /// </summary>
        /// <param name="url">Url to download</param>
        /// <param name="path">File path to save to</param>
        /// <param name="startPoint">The start point for multi-thread, etc...</param>
        private void Start(string url, string path, long startPoint)
        {
            // Packs the arguments and launches DoWork on a new background thread; it returns
            // before any byte is transferred.
            try
            {
                // to pass parameters to thread we have to use a object type parameter
                List<object> oList = new List<object>();
                // DoWork reads index 0 as the address, 1 as the path and 2 as the offset, so this
                // order must stay.
                oList.Add(url);
                oList.Add(path);
                oList.Add(startPoint);

                Thread oThread = new Thread(DoWork);
                oThread.IsBackground = true;
                oThread.Start(oList);
            }
            catch (Exception oEx)
            {
                oErrorLog.Write("Start(String url, String path, Int64 startPoint)", oEx.Message);
            }
        }

        /// <summary>
        /// Handlers get the display title and the thumbnail address and run on the resolving thread
        /// before the transfer starts.
        /// </summary>
        public delegate void delDownloadStarted(object sender, string sTitle, string sImagePath);
        /// <summary>
        /// The download progress...
        /// </summary>
        private void DoWork(object objArguments)
        {
            // Runs on its own thread for one transfer: it requests the stream, from the offset if
            // one is given, writes it to the path in chunks, then sets the final state. The cast
            // expects the three-item list built by Start.
            List<object> oList = (List<object>)objArguments;

            HttpWebRequest httpWebRequest = null;
            WebResponse webResponse = null;
            Stream oStream = null;
            Stream oStreamLocal = null;

            bool bErrorOccured = false;
            try
            {
                httpWebRequest = (HttpWebRequest)WebRequest.Create((string)oList[0]);

                // Only Vimeo and YouTube transfers get a browser user agent.
                if (m_VideoWebsite == enumWebsite.Vimeo || m_VideoWebsite == enumWebsite.Youtube)
                {
                    httpWebRequest.UserAgent = "Mozilla/5.0";
                }
                if (m_UseProxy)
                {
                    WebProxy wp = new WebProxy(m_Address, m_Port);
                    httpWebRequest.Proxy = wp;
                }

                // Adding range of the file
                if (Convert.ToInt64(oList[2]) > 0)
                {
                    // Range is a restricted header that HttpWebRequest rejects through
                    // Headers.Add, so the non-public AddWithoutValidate of WebHeaderCollection is
                    // called through reflection. The range is open-ended: offset 5000 gives
                    // "bytes=5000-".
                    Type tWebHeaderCollectionType = typeof(WebHeaderCollection);
                    MethodInfo mi = tWebHeaderCollectionType.GetMethod("AddWithoutValidate", BindingFlags.Instance | BindingFlags.NonPublic);
                    String sHeader = "Range";
                    String sValue = string.Format("bytes={0}-{1}", Convert.ToInt64(oList[2]), string.Empty);
                    mi.Invoke(httpWebRequest.Headers, new Object[] { sHeader, sValue });
                }

                // The default credentials of the current user are sent if the proxy asks for
                // authentication. The server, whose address comes from a fetched page, gets none.
                if (httpWebRequest.Proxy != null)
                {
                    httpWebRequest.Proxy.Credentials = System.Net.CredentialCache.DefaultCredentials;
                }
                webResponse = httpWebRequest.GetResponse();
                // ContentLength is the size of the part being sent, so the offset is added: offset
                // 5000 with 15000 bytes sent gives 20000.
                Int64 iFileSize = webResponse.ContentLength + Convert.ToInt64(oList[2]);
                m_FileSize = iFileSize;
                // Saves the expected size before writing starts.
                SaveDetail();
                oStream = webResponse.GetResponseStream();
                // A fresh transfer creates or truncates the file, and a resumed one appends.
                // FileShare.None keeps other opens out while writing.
                if (Convert.ToInt64(oList[2]) == 0)
                {
                    oStreamLocal = new FileStream((string)oList[1], FileMode.Create, FileAccess.Write, FileShare.None);
                }
                else
                {
                    oStreamLocal = new FileStream((string)oList[1], FileMode.Append, FileAccess.Write, FileShare.None);
                }

                int bytesSize = 0;
                // Each read returns at most 2048 bytes, which sets how often progress is reported
                // and how soon a pause takes effect.
                byte[] downBuffer = new byte[2048];
                // Downloading is set without a save; the next save comes when the transfer ends.
                m_DownloadState = enumDownloadState.Downloading;
                while ((bytesSize = oStream.Read(downBuffer, 0, downBuffer.Length)) > 0)
                {
                    oStreamLocal.Write(downBuffer, 0, bytesSize);
                    // The file's length includes bytes from before a resume, so it lines up with
                    // m_FileSize.
                    m_ReceiveSize = oStreamLocal.Length;
                    // Multiplies before dividing so the integer division does not drop to zero:
                    // 10,240 of 20,480 bytes gives 50.
                    m_Progress = Convert.ToInt32(oStreamLocal.Length * 100 / iFileSize);
                    if (ProgressChanged != null)
                    {
                        ProgressChanged(this, new ProgressChangedEventArgs(m_Progress, m_FileSize, m_ReceiveSize));
                    }

                    // Pause and Cancel are checked after each write, so a transfer stops within
                    // one chunk of the flag being set, with that chunk already on disk.
                    if (m_Cancel || m_Pause)
                    {
                        m_Stop = true;
                    }

                    if (m_Stop)
                    {
                        break;
                    }

                }
            }
            catch (Exception oEx)
            {
                // Any failure in request, response or write sets ErrorOccured and raises
                // DownloadError; the state is not saved on this path.
                oErrorLog.Write("DoWork", oEx.Message);
                m_DownloadState = enumDownloadState.ErrorOccured;
                if (DownloadError != null)
                {
                    DownloadError(this, oEx);
                }
                bErrorOccured = true;
            }
            finally
            {
                // Streams and response are closed before any outcome event, so handlers can open
                // or move the file.
                if (httpWebRequest != null)
                {
                    httpWebRequest = null;
                }
                if (webResponse != null)
                {
                    webResponse.Close();
                }
                if (oStream != null)
                {
                    oStream.Close();
                }
                if (oStreamLocal != null)
                {
                    oStreamLocal.Close();
                }
            }
            if (!bErrorOccured)
            {
                // A stop keeps the partial file. Pause gives Paused and Cancel gives Stopped; both
                // raise Cancelled and save.
                if (m_Stop)
                {
                    if (m_Pause)
                    {
                        m_DownloadState = enumDownloadState.Paused;
                    }
                    else
                    {
                        m_DownloadState = enumDownloadState.Stopped;
                    }

                    if (Cancelled != null)
                    {
                        Cancelled(this, new EventArgs());
                    }
                    SaveDetail();
                    return;
                }

                // A length that differs from the expected size, such as after a stream that ended
                // early, is reported as a connection error, and the partial file is kept.
                if (m_ReceiveSize != m_FileSize)
                {
                    Exception oExError = new Exception(Resources.VideoDownload_CheckConnection);
                    m_DownloadState = enumDownloadState.ErrorOccured;
                    if (DownloadError != null)
                    {
                        DownloadError(this, oExError);
                    }
                    SaveDetail();
                }
                else
                {
                    // Complete is raised before the save, and that save marks the entry as
                    // history.
                    m_DownloadState = enumDownloadState.Completed;
                    if (Complete != null)
                    {
                        Complete(this, new EventArgs());

                    }
                    SaveDetail();
                }
            }
        }

        /// <summary>
        /// SaveDetail stores these as the integers 0 to 5 in this order, so new members belong at
        /// the end.
        /// </summary>
        public enum enumDownloadState
        {
            NotStarted,
            Downloading,
            Paused,
            Stopped,
            Completed,
            ErrorOccured,
        }

        /// <summary>
        /// Chosen by StartDownload from the address and not saved; DoWork reads it only to choose
        /// the user agent.
        /// </summary>
        public enum enumWebsite
        {
            UnKnown,
            Youtube,
            Bing,
            Vimeo,
            DailyMotion,
            Metacafe,
            Facebook,
        }
    }
}
