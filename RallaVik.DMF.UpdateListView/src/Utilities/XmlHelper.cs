/*
 * Checks, normalizes and searches XML fragments that may have several top-level elements. A
 * fragment is wrapped in a temporary root whose tag text does not occur in it and loaded into an
 * XmlDocument; the wrapper tags are then cut out of InnerXml. Replace and Contains normalize both
 * inputs this way first, so differences in line breaks between tags and in serialization do not
 * prevent a match.
 */
using System;
using System.Text.RegularExpressions;
using System.Xml;

namespace RallaVik.DMF.UpdateListView.Utilities
{
    internal static class XmlHelper
    {
        // ReSharper disable once StringLiteralTypo
        private const string CharSet = "ABCDEFGHJKLMNOPQRSTUVWXYZabcdefghijkmnopqrstuvwxyz";
        private static readonly Random s_random = new Random();
        /// <summary>
        /// Builds a string of stringLength random characters drawn from CharSet, which is used to
        /// vary the temporary root name.
        /// </summary>
        private static string CreateString(int stringLength)
        {
            var chars = new char[stringLength];
            for (var i = 0; i < stringLength; i++)
            {
                chars[i] = CharSet[s_random.Next(0, CharSet.Length)];
            }

            return new string(chars);
        }
        /// <summary>
        /// A plain, case-insensitive text search for "&lt;node&gt;" or "&lt;/node&gt;"; a
        /// whitespace-only name counts as absent.
        /// </summary>
        private static bool XmlContainsNode(string xml, string node)
        {
            if (string.IsNullOrWhiteSpace(node)) return false;

            if (xml.IndexOf($"<{node}>", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            return xml.IndexOf($"</{node}>", StringComparison.OrdinalIgnoreCase) >= 0;

        }
        private static (string startNodeStr, string endNodeStr) CreateUniqueTempRoot(string xml)
        {
            var tempRoot = "TempRoot";

            // Ensures the root does not exist in the xml data
            while (XmlContainsNode(xml, tempRoot)) { tempRoot = $"TempRoot{CreateString(5)}"; }

            var startNodeStr = $"<{tempRoot}>";
            var endNodeStr = $"</{tempRoot}>";

            return (startNodeStr, endNodeStr);
        }
        /// <summary>
        /// False for blank input, for text that fails to load, and for content that is blank once
        /// the wrapper is removed. Plain text without tags passes, because it loads as a text node.
        /// </summary>
        internal static bool IsValidXml(string xml)
        {
            try
            {
                xml = ReplaceWhiteSpaces(xml);

                if (string.IsNullOrWhiteSpace(xml)) return false;

                var (startNodeStr, endNodeStr) = CreateUniqueTempRoot(xml);

                // The wrapper lets a fragment such as "<View/><Query/>" parse as a document; with
                // two top-level elements it cannot load on its own.
                xml = $"{startNodeStr}{xml}{endNodeStr}";

                if (!TryLoadXml(xml, out var xmlDoc)) return false;

                var xmlStr = string.Join(string.Empty, xmlDoc.InnerXml.Split(new[] { startNodeStr, endNodeStr }, StringSplitOptions.RemoveEmptyEntries));

                return !string.IsNullOrWhiteSpace(xmlStr);
            }
            catch { return false; }
        }
        internal static bool TryLoadXml(string xml, out XmlDocument xmlDoc)
        {
            xmlDoc = new XmlDocument();

            try
            {
                xmlDoc.PreserveWhitespace = false;
                xmlDoc.LoadXml(xml);
                return true;
            }
            catch (Exception ex)
            {
                Logging.LogException(ex);
                return false;
            }
        }
        /// <summary>
        /// Removes whitespace between '&gt;' and '&lt;' only when it contains a line break:
        /// "&lt;a&gt;\r\n  &lt;b&gt;" becomes "&lt;a&gt;&lt;b&gt;", while "&lt;a&gt;  &lt;b&gt;" is
        /// kept.
        /// </summary>
        private static string ReplaceWhiteSpaces(string xml)
        {
            return string.IsNullOrWhiteSpace(xml)
                ? string.Empty
                : Regex.Replace(xml, ">[\\s\\t]*?\\r?\\n[\\s\\t]*?<", "><", RegexOptions.IgnoreCase);
        }
        internal static string NormalizeXml(string xml)
        {
            try
            {
                xml = ReplaceWhiteSpaces(xml);

                // Would fail validation so return empty
                if (string.IsNullOrWhiteSpace(xml)) return string.Empty;

                var (startNodeStr, endNodeStr) = CreateUniqueTempRoot(xml);

                xml = $"{startNodeStr}{xml}{endNodeStr}";

                // On success this returns XmlDocument's own serialization of the fragment, without
                // the wrapper tags.
                return TryLoadXml(xml, out var xmlDoc) ? string.Join(string.Empty, xmlDoc.InnerXml.Split(new[] { startNodeStr, endNodeStr }, StringSplitOptions.RemoveEmptyEntries)) : xml;
            }
            catch (Exception ex)
            {
                Logging.LogException(ex);
                return xml;
            }
        }
        /// <summary>
        /// After normalizing, find is used as a regular expression, so characters such as '.' or
        /// '(' in it act as pattern syntax. If any input normalizes to blank, the result is an
        /// empty string rather than the original xml.
        /// </summary>
        internal static string Replace(string xml, string find, string replace)
        {
            // Normalize the xml to be able to search and replace correctly
            xml = NormalizeXml(xml);
            find = NormalizeXml(find);
            replace = NormalizeXml(replace);

            if (string.IsNullOrWhiteSpace(xml)
                || string.IsNullOrWhiteSpace(find)
                || string.IsNullOrWhiteSpace(replace)) return string.Empty;

            return Regex.Replace(xml, find, replace, RegexOptions.IgnoreCase);
        }
        /// <summary>
        /// A case-insensitive substring test on the normalized forms; false if either one is blank.
        /// </summary>
        internal static bool Contains(string xml, string find)
        {
            // Normalize the xml to be able to search and replace correctly
            xml = NormalizeXml(xml);
            find = NormalizeXml(find);

            if (string.IsNullOrWhiteSpace(xml) || string.IsNullOrWhiteSpace(find)) return false;

            return xml.IndexOf(find, StringComparison.OrdinalIgnoreCase) >= 0;
        }
    }
}
