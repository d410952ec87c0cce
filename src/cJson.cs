using System;
using System.Collections;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace YouTubeDownloader
{
    /// <summary>
    /// Decodes JSON text into a tree of Hashtable (object), ArrayList (array), string, number
    /// (long or double), bool and null.
    /// </summary>
    public static class cJson
    {
        /// <summary>
        /// Returns the decoded value, or null when the text is not valid JSON. The site parsers
        /// rely on that null: an HTML-encoded attribute such as {&amp;quot;a&amp;quot;:1} gives
        /// null, and is decoded and tried again.
        /// </summary>
        public static object JsonDecode(string sJson)
        {
            try
            {
                JsonTextReader oReader = new JsonTextReader(new StringReader(sJson));
                // Strings that look like dates stay strings.
                oReader.DateParseHandling = DateParseHandling.None;
                JToken oToken = JToken.ReadFrom(oReader);
                // Text after the value makes the document invalid.
                if (oReader.Read())
                {
                    return null;
                }
                return ToValue(oToken);
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static object ToValue(JToken oToken)
        {
            if (oToken is JObject)
            {
                Hashtable oHash = new Hashtable();
                foreach (JProperty oProperty in ((JObject)oToken).Properties())
                {
                    oHash[oProperty.Name] = ToValue(oProperty.Value);
                }
                return oHash;
            }
            if (oToken is JArray)
            {
                ArrayList oList = new ArrayList();
                foreach (JToken oItem in (JArray)oToken)
                {
                    oList.Add(ToValue(oItem));
                }
                return oList;
            }
            return ((JValue)oToken).Value;
        }
    }
}
