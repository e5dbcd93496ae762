/*
 * Checks the static URL and XML helpers and the shared log against fixed inputs and expected
 * outputs, with no server or settings involved. The URL test covers splitting a URL into server
 * and server-relative parts, moving a path onto a web app, mapping the custom protocol links to
 * http or https, and escaping. The XML test covers matching and replacing regardless of layout,
 * and validity. The log test fires overlapping writes and reads the log files back.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using RallaVik.DMF.UpdateListView.Utilities;
using Xunit;

namespace RallaVik.DMF.UpdateListView.Tests
{
    /// <summary>
    /// The URL and XML rules that opening, matching and updating rest on, and the log that every
    /// job writes to.
    /// </summary>
    public class RulesTests
    {
        [Fact]
        public void Urls_SplitJoinAndConvert()
        {
            // Trailing slashes are dropped and an empty path becomes "/"; input with no scheme, or
            // null, yields an empty server URL.
            Assert.Equal("https://host", UrlUtility.GetServerUrl("https://host/sites/a/"));
            Assert.Equal("/sites/a", UrlUtility.GetServerRelativeUrl("https://host/sites/a/"));
            Assert.Equal("/", UrlUtility.GetServerRelativeUrl("https://host"));
            Assert.Equal("/sites/a", UrlUtility.GetServerRelativeUrl("/sites/a/"));
            Assert.Equal(string.Empty, UrlUtility.GetServerUrl("/sites/a"));
            Assert.Equal(string.Empty, UrlUtility.GetServerUrl(null));

            // Only the path of the second argument is kept, so even a URL on another host is moved
            // onto the given web app; a path that trims to "/" gives an empty string.
            Assert.Equal("https://host/sites/a", UrlUtility.EnsureWebAppRelativeUrl("https://host", "/sites/a/"));
            Assert.Equal("https://host/sites/a", UrlUtility.EnsureWebAppRelativeUrl("https://host", "http://other/sites/a"));
            Assert.Equal(string.Empty, UrlUtility.EnsureWebAppRelativeUrl("https://host", " / "));

            // The scheme matches regardless of case, and the trailing "s" picks the secure scheme:
            // DMFS gives https, dmf gives http.
            Assert.Equal("https://host/sites/a", UrlUtility.ConvertProtocolLinkToUrl("DMFS://host/sites/a"));
            Assert.Equal("http://host/sites/a", UrlUtility.ConvertProtocolLinkToUrl("dmf://host/sites/a"));
            Assert.True(UrlUtility.IsSupportedUrl("dmfs://host"));
            Assert.False(UrlUtility.IsSupportedUrl("ftp://host"));
            // The single quote is doubled before percent-encoding, so it becomes %27%27 while each
            // slash becomes %2F.
            Assert.Equal("%2Fsites%2Fo%27%27neil", UrlUtility.EscapeDataString("/sites/o'neil"));
        }

        [Fact]
        public void Xml_MatchesAndReplacesWhateverTheLayout()
        {
            // The query mixes line breaks, indentation and a self-closing tag with no space before
            // "/>", so a plain string search would miss both fragments checked below.
            const string query = "<OrderBy>\r\n    <FieldRef Name=\"FileLeafRef\"/>\r\n</OrderBy><Where><IsNotNull><FieldRef Name=\"ID\" /></IsNotNull></Where>";
            // The lower-case orderby still matches OrderBy, so element names compare regardless of
            // case here.
            Assert.True(XmlHelper.Contains(query, "<orderby><FieldRef Name=\"FileLeafRef\" /></orderby>"));
            Assert.False(XmlHelper.Contains(query, "<FieldRef Name=\"Modified\" />"));
            // A fragment of only whitespace never matches.
            Assert.False(XmlHelper.Contains(query, " "));

            // The result comes back in one layout, with line breaks removed and one space before
            // "/>", and the replacement's own line break is removed too.
            Assert.Equal("<OrderBy><FieldRef Name=\"Modified\" /></OrderBy><Where><IsNotNull><FieldRef Name=\"ID\" /></IsNotNull></Where>",
                XmlHelper.Replace(query, "<FieldRef Name=\"FileLeafRef\" />", "<FieldRef\n Name=\"Modified\" />"));
            // A replacement of only whitespace empties the whole result, not just the matched
            // part.
            Assert.Equal(string.Empty, XmlHelper.Replace(query, "<FieldRef Name=\"FileLeafRef\" />", " "));

            // Several top-level elements count as valid, and so does a lone element named
            // TempRoot.
            Assert.True(XmlHelper.IsValidXml("<A /><B>text</B>"));
            Assert.True(XmlHelper.IsValidXml("<TempRoot />"));
            Assert.False(XmlHelper.IsValidXml("<A><B></A>"));
            Assert.False(XmlHelper.IsValidXml("   "));
        }

        [Fact]
        public async Task Log_OverlappingCallsKeepEveryLineOnce()
        {
            // A fresh id marks this run's lines so that lines from other runs in the same log
            // folder are ignored.
            var id = Guid.NewGuid().ToString("N");
            // Long lines keep each write waiting on the file, so the later calls queue behind it.
            var messages = Enumerable.Range(0, 20).Select(i => $"{id}-{i:D2}-" + new string('x', 20000)).ToList();
            // All twenty calls start before any is awaited, so they overlap.
            await Task.WhenAll(messages.Select(Logging.LogAsync).ToList());

            // The log lives in a fixed folder under local application data and may be spread over
            // several AppLog_ files, hence the search across all of them.
            var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "RallaVik DMF", "Tracing", "UpdateListView", "Logs");
            // Each line is cut at the id, dropping whatever prefix the logger adds, so it compares
            // equal to the message as sent.
            var logged = Directory.GetFiles(folder, "AppLog_*.txt").SelectMany(File.ReadAllLines)
                .Where(l => l.Contains(id)).Select(l => l.Substring(l.IndexOf(id, StringComparison.Ordinal)));
            // The two-digit index makes ordinal order equal send order, so equality proves each
            // line was written exactly once, none lost, split or doubled.
            Assert.Equal(messages, logged.OrderBy(m => m, StringComparer.Ordinal));
        }
    }
}
