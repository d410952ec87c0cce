// Stand-in for the six video sites (YouTube, Bing, Vimeo, DailyMotion, Metacafe, Facebook), which
// can't be reached here. It is an HTTP proxy on 127.0.0.1:<port>: a run with
// http_proxy=http://127.0.0.1:<port> reaches it with real-looking site URLs. Its pages are built
// from a media folder: each file <id>_<quality>.mp4 is one stream of video <id>, titled <id>. Each
// page lists the streams of the asked id in the shape that site's parser in VideoDownloader reads,
// and each stream URL leads back here to /media/<file>. An id with no file gets 404.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;

namespace VideoSites
{
    public class VideoSites
    {
        static readonly string[] Qualities = { "hd1080", "hd720", "large", "medium", "small" };
        readonly HttpListener oListener = new HttpListener();
        readonly string sFolder;

        public VideoSites(int iPort, string sMediaFolder)
        {
            sFolder = sMediaFolder;
            oListener.Prefixes.Add(string.Format("http://*:{0}/", iPort));
        }

        static void Main(string[] args)
        {
            new VideoSites(int.Parse(args[0]), args[1]).Start();
            Console.WriteLine("Video sites stand-in on 127.0.0.1:{0}, media from {1}", args[0], args[1]);
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start()
        {
            oListener.Start();
            Thread oThread = new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        HttpListenerContext oContext = oListener.GetContext();
                        ThreadPool.QueueUserWorkItem(_ => Answer(oContext));
                    }
                }
                catch (Exception)
                {
                    // Stop closes the listener, which ends GetContext.
                }
            });
            oThread.IsBackground = true;
            oThread.Start();
        }

        public void Stop()
        {
            oListener.Close();
        }

        /// <summary>
        /// The qualities that have a file for the id, highest first.
        /// </summary>
        List<string> Streams(string sId)
        {
            List<string> oList = new List<string>();
            foreach (string sQuality in Qualities)
            {
                if (sId.Length > 0 && File.Exists(MediaPath(sId, sQuality)))
                {
                    oList.Add(sQuality);
                }
            }
            return oList;
        }

        string MediaPath(string sId, string sQuality)
        {
            return Path.Combine(sFolder, sId + "_" + sQuality + ".mp4");
        }

        static string MediaUrl(string sHost, string sId, string sQuality)
        {
            return string.Format("http://{0}/media/{1}_{2}.mp4", sHost, sId, sQuality);
        }

        void Answer(HttpListenerContext oContext)
        {
            HttpListenerResponse oResponse = oContext.Response;
            try
            {
                Uri oUrl = oContext.Request.Url;
                string sHost = oUrl.Host.ToLower();
                string sPath = oUrl.AbsolutePath;
                string sTail = sPath.Substring(sPath.LastIndexOf('/') + 1);
                string sV = oContext.Request.QueryString["v"] ?? string.Empty;
                string sPage = null;
                if (sPath.StartsWith("/media/"))
                {
                    SendFile(oContext, Path.Combine(sFolder, sTail));
                    return;
                }
                if (sHost == "youtu.be")
                {
                    if (Streams(sTail).Count > 0)
                    {
                        oResponse.Redirect("http://www.youtube.com/watch?v=" + sTail);
                        return;
                    }
                }
                else if (sHost.EndsWith("youtube.com"))
                {
                    sPage = YouTube(sHost, sPath.StartsWith("/watch") ? sV : sTail, sPath);
                }
                else if (sHost.EndsWith("bing.com"))
                {
                    sPage = Bing(sHost, sTail);
                }
                else if (sHost == "player.vimeo.com" && sPath.StartsWith("/play_redirect"))
                {
                    string sQuality = oContext.Request.QueryString["quality"] == "hd" ? "hd720" : "large";
                    SendFile(oContext, MediaPath(oContext.Request.QueryString["clip_id"] ?? string.Empty, sQuality));
                    return;
                }
                else if (sHost.EndsWith("vimeo.com"))
                {
                    sPage = Vimeo(sHost, sTail, sPath.StartsWith("/config/"));
                }
                else if (sHost.EndsWith("dailymotion.com"))
                {
                    sPage = DailyMotion(sHost, sTail);
                }
                else if (sHost.EndsWith("metacafe.com"))
                {
                    string sItem = sPath.TrimEnd('/');
                    sPage = Metacafe(sHost, sItem.Substring(sItem.LastIndexOf('/') + 1));
                }
                else if (sHost.EndsWith("facebook.com"))
                {
                    sPage = Facebook(sHost, sV);
                }
                if (sPage == null)
                {
                    oResponse.StatusCode = 404;
                }
                else
                {
                    byte[] bPage = Encoding.UTF8.GetBytes(sPage);
                    oResponse.ContentType = "text/html; charset=utf-8";
                    oResponse.ContentLength64 = bPage.Length;
                    oResponse.OutputStream.Write(bPage, 0, bPage.Length);
                }
            }
            catch (Exception)
            {
                // The client went away, for example on pause or cancel.
            }
            finally
            {
                try { oResponse.Close(); } catch (Exception) { }
            }
        }

        /// <summary>
        /// Sends the file with Content-Length; "Range: bytes=N-" gets 206 and the rest from N.
        /// </summary>
        static void SendFile(HttpListenerContext oContext, string sFile)
        {
            HttpListenerResponse oResponse = oContext.Response;
            if (!File.Exists(sFile))
            {
                oResponse.StatusCode = 404;
                return;
            }
            using (FileStream oFile = File.OpenRead(sFile))
            {
                long lStart = 0;
                string sRange = oContext.Request.Headers["Range"];
                // Only the open-ended form "bytes=N-" is honoured. A closed range such as
                // "bytes=0-99", or a list of ranges, gets the whole file with status 200, whereas
                // an HTTP server that supports ranges answers 206 with just the asked part.
                if (sRange != null && sRange.StartsWith("bytes=") && sRange.EndsWith("-"))
                {
                    lStart = long.Parse(sRange.Substring(6, sRange.Length - 7));
                    oResponse.StatusCode = 206;
                    oResponse.AddHeader("Content-Range", string.Format("bytes {0}-{1}/{2}", lStart, oFile.Length - 1, oFile.Length));
                    oFile.Seek(lStart, SeekOrigin.Begin);
                }
                oResponse.ContentType = "video/mp4";
                oResponse.ContentLength64 = oFile.Length - lStart;
                oFile.CopyTo(oResponse.OutputStream);
            }
        }

        /// <summary>
        /// The stream map: one URL-encoded query string per stream, joined by commas. The stream
        /// URL carries id= and quality=, which the parsers read.
        /// </summary>
        string YouTubeMap(string sHost, string sId)
        {
            List<string> oItems = new List<string>();
            foreach (string sQuality in Streams(sId))
            {
                string sUrl = MediaUrl(sHost, sId, sQuality) + "?id=" + sId + "&quality=" + sQuality;
                oItems.Add("url=" + Uri.EscapeDataString(sUrl) + "&type=" + Uri.EscapeDataString("video/mp4; codecs=\"avc1\""));
            }
            return string.Join(",", oItems);
        }

        string YouTube(string sHost, string sId, string sPath)
        {
            if (Streams(sId).Count == 0)
            {
                return null;
            }
            string sHead = string.Format("<html><head><meta name=\"title\" content=\"{0}\"><meta property=\"og:image\" content=\"http://{1}/media/{0}.jpg\"></head><body>", sId, sHost);
            string sMap = YouTubeMap(sHost, sId);
            string sConfig = string.Format("{{\"args\":{{\"video_id\":\"{0}\",\"url_encoded_fmt_stream_map\":\"{1}\"}}}}", sId, sMap);
            if (sPath.StartsWith("/v/"))
            {
                // The flashvars form: the map is URL-encoded once more inside the attribute.
                return sHead + string.Format("<embed src=\"http://{0}/player.swf\" flashvars=\"video_id={1}&url_encoded_fmt_stream_map={2}\"></body></html>", sHost, sId, Uri.EscapeDataString(sMap));
            }
            if (sPath.StartsWith("/embed/"))
            {
                return sHead + string.Format("<div id=\"player\" data-swf-config=\"{0}\"></div></body></html>", WebUtility.HtmlEncode(sConfig));
            }
            return sHead + "<script>var ytplayer = ytplayer || {};ytplayer.config = " + sConfig + ";</script></body></html>";
        }

        string Bing(string sHost, string sId)
        {
            int[] iHeights = { 1080, 720, 480, 360, 240 };
            List<string> oFiles = new List<string>();
            foreach (string sQuality in Streams(sId))
            {
                int iIndex = Array.IndexOf(Qualities, sQuality);
                // formatCode 104 to 101 are hd720, large, medium and small; hd1080 has no code.
                if (iIndex > 0)
                {
                    string sUrl = MediaUrl(sHost, sId, sQuality).Replace(":", "\\x3a").Replace("/", "\\x2f");
                    oFiles.Add(string.Format("{{formatCode: {0}, url: '{1}', width: {2}, height: {3}, bitrate: {4}}}", 105 - iIndex, sUrl, iHeights[iIndex] * 16 / 9, iHeights[iIndex], iHeights[iIndex] * 3));
                }
            }
            if (oFiles.Count == 0)
            {
                return null;
            }
            // The player options stand HTML-encoded in an attribute.
            string sOptions = WebUtility.HtmlEncode("{videofiles: [" + string.Join(", ", oFiles) + "]}");
            return string.Format("<html><head><meta name=\"title\" content=\"{0}\" /><meta property=\"og:image\" content=\"http://{1}/media/{0}.jpg\" /></head><body><div data-player=\"{2}\"></div></body></html>", sId, sHost, sOptions);
        }

        string Vimeo(string sHost, string sId, bool bConfig)
        {
            List<string> oStreams = Streams(sId);
            if (oStreams.Count == 0)
            {
                return null;
            }
            if (!bConfig)
            {
                return string.Format("<html><head><title>{0}</title></head><body></body></html>", sId);
            }
            long lTime = (long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds;
            return string.Format("{{\"video\":{{\"id\":{0},\"title\":\"{0}\",\"hd\":{1}}},\"request\":{{\"player_url\":\"{2}\",\"timestamp\":\"{3}\",\"signature\":\"{4:x}\"}}}}", sId, oStreams.Contains("hd720") ? 1 : 0, sHost, lTime, (sId + lTime).GetHashCode());
        }

        string DailyMotion(string sHost, string sId)
        {
            List<string> oStreams = Streams(sId);
            if (oStreams.Count == 0)
            {
                return null;
            }
            string[] sKeys = { "hd1080", "hd", "hq", "sd", "ld" };
            StringBuilder sInfo = new StringBuilder("{\"title\":\"" + sId + "\"");
            foreach (string sQuality in oStreams)
            {
                sInfo.AppendFormat(",\"stream_h264_{0}_url\":\"{1}\"", sKeys[Array.IndexOf(Qualities, sQuality)], MediaUrl(sHost, sId, sQuality).Replace("/", "\\/"));
            }
            // The info object stands on one line and ends in a nested object.
            sInfo.Append(",\"owner\":{\"screenname\":\"VideoSites\"}}");
            return string.Format("<html><head><meta property=\"og:title\" content=\"{0}\" /></head><body><script>var info = {1};</script></body></html>", sId, sInfo);
        }

        string Metacafe(string sHost, string sId)
        {
            string sVars;
            if (sId.StartsWith("yt-"))
            {
                if (Streams(sId.Substring(3)).Count == 0)
                {
                    return null;
                }
                sVars = string.Format("{{\"affID\":\"yt\",\"itemID\":\"{0}\"}}", sId.Substring(3));
            }
            else
            {
                List<string> oStreams = Streams(sId);
                List<string> oMedia = new List<string>();
                if (oStreams.Contains("large"))
                {
                    oMedia.Add(string.Format("\"MP4\":{{\"mediaURL\":\"{0}\",\"key\":\"{1}\"}}", MediaUrl(sHost, sId, "large"), sId.GetHashCode()));
                }
                if (oStreams.Contains("hd720"))
                {
                    oMedia.Add(string.Format("\"highDefinitionMP4\":{{\"mediaURL\":\"{0}\",\"key\":\"{1}\"}}", MediaUrl(sHost, sId, "hd720"), sId.GetHashCode()));
                }
                if (oMedia.Count == 0)
                {
                    return null;
                }
                sVars = string.Format("{{\"itemID\":\"{0}\",\"mediaData\":\"{1}\"}}", sId, WebUtility.UrlEncode("{" + string.Join(",", oMedia) + "}"));
            }
            return string.Format("<html><head><meta name=\"title\" content=\"{0}\" /></head><body><script>var flashVarsCache = {1};</script></body></html>", sId, sVars);
        }

        string Facebook(string sHost, string sId)
        {
            List<string> oStreams = Streams(sId);
            if (!oStreams.Contains("large") && !oStreams.Contains("medium"))
            {
                return null;
            }
            string sData = string.Format("{{\"video_data\":[{{\"hd_src\":{0},\"sd_src\":{1}}}]}}",
                oStreams.Contains("large") ? "\"" + MediaUrl(sHost, sId, "large") + "\"" : "null",
                oStreams.Contains("medium") ? "\"" + MediaUrl(sHost, sId, "medium") + "\"" : "null");
            string sParams = WebUtility.UrlEncode(sData).Replace("%", "\\u0025");
            return string.Format("<html><head><title id=\"pageTitle\">{0} | Facebook</title></head><body><script>bigPipe.onPageletArrive({{\"jsmods\":[[\"params\",\"{1}\"]]}});</script></body></html>", sId, sParams);
        }
    }
}
