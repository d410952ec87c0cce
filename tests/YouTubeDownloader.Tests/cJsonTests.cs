/*
 * Checks cJson.JsonDecode: valid text decodes to nested Hashtable and ArrayList values, and text
 * that is not complete JSON returns null instead of throwing.
 */
using System.Collections;
using Xunit;

namespace YouTubeDownloader.Tests
{
    public class cJsonTests
    {
        [Fact]
        public void JsonDecode_GivesTheValueTree()
        {
            Hashtable oHash = (Hashtable)cJson.JsonDecode("{\"video\":{\"title\":\"a \\\"b\\\" \\u0026 c\",\"hd\":1,\"rate\":2.5,\"on\":true,\"none\":null,\"date\":\"2014-01-02T03:04:05\"},\"list\":[\"x\",[1],{}]}");

            Hashtable oVideo = (Hashtable)oHash["video"];
            Assert.Equal("a \"b\" & c", oVideo["title"]);
            Assert.Equal(1.0, System.Convert.ToDouble(oVideo["hd"]));
            Assert.Equal(2.5, System.Convert.ToDouble(oVideo["rate"]));
            Assert.Equal(true, oVideo["on"]);
            Assert.True(oVideo.ContainsKey("none"));
            Assert.Null(oVideo["none"]);
            Assert.Equal("2014-01-02T03:04:05", oVideo["date"]);
            ArrayList oList = (ArrayList)oHash["list"];
            Assert.Equal("x", oList[0]);
            Assert.IsType<ArrayList>(oList[1]);
            Assert.IsType<Hashtable>(oList[2]);
        }

        /// <summary>
        /// The cases are HTML-encoded quotes, an unclosed object, an extra closing brace, empty
        /// text and null; each must decode to null.
        /// </summary>
        [Theory]
        [InlineData("{&quot;args&quot;:{&quot;a&quot;:1}}")]
        [InlineData("{\"a\":1")]
        [InlineData("{\"a\":1}}")]
        [InlineData("")]
        [InlineData(null)]
        public void JsonDecode_InvalidText_GivesNull(string sText)
        {
            Assert.Null(cJson.JsonDecode(sText));
        }
    }
}
