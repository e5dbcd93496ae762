/*
 * Splits absolute addresses into a scheme-plus-host part and a server-relative part, moves
 * addresses onto a web application, escapes values for REST string literals, and recognizes the
 * http, https, dmf and dmfs schemes, turning the last two into browser links.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;

namespace RallaVik.DMF.UpdateListView.Utilities
{
    public static class UrlUtility
    {
        private const char UrlSeparatorChar = '/';
        private const string UrlSeparatorStr = "/";
        private const string ProtocolReferenceStr = @"://";

        private static (string serverUrlComponent, string serverRelativeUrlComponent) GetServerRelativeUrlComponents(string originalUrl)
        {
            if (string.IsNullOrWhiteSpace(originalUrl))
            {
                return (string.Empty, string.Empty);
            }
            var url = originalUrl.Trim().TrimEnd(UrlSeparatorChar);
            if (url.StartsWith(UrlSeparatorStr, StringComparison.OrdinalIgnoreCase))
            {
                return (string.Empty, url);
            }

            if (url.IndexOf(ProtocolReferenceStr, StringComparison.OrdinalIgnoreCase) < 0)
            {
                // Probably local URL
                return (originalUrl, string.Empty);
            }

            var urlSplit = url.Split(UrlSeparatorChar);
            if (urlSplit.Length <= 3) return (url, UrlSeparatorStr);

            var serverUrl = string.Join(UrlSeparatorStr, urlSplit, 0, 3);
            var relativeUrl = UrlSeparatorStr + string.Join(UrlSeparatorStr, urlSplit, 3, urlSplit.Length - 3);

            return (serverUrl, relativeUrl);
        }
        public static string GetServerRelativeUrl(string url)
        {
            return GetServerRelativeUrlComponents(url).serverRelativeUrlComponent;
        }
        public static string GetServerUrl(string url)
        {
            return GetServerRelativeUrlComponents(url).serverUrlComponent;
        }
        /// <summary>
        /// For a full address only the server-relative part is kept, and that is appended to
        /// webAppUrl; anything else is appended as it stands.
        /// </summary>
        internal static string EnsureWebAppRelativeUrl(string webAppUrl, string url)
        {
            var normalisedUrl = url.Trim().TrimEnd(UrlSeparatorChar);

            if (string.IsNullOrWhiteSpace(normalisedUrl)) return string.Empty;

            normalisedUrl = url.StartsWith("http", StringComparison.OrdinalIgnoreCase) ? GetServerRelativeUrl(normalisedUrl) : normalisedUrl;

            return $"{webAppUrl}{normalisedUrl}";
        }
        internal static string EscapeDataString(string parameter)
        {
            // Single quotes are doubled before percent-encoding, as a quoted string literal in a
            // REST address requires; "Bob's" becomes "Bob''s" before it is encoded.
            return Uri.EscapeDataString(parameter.Replace("'", "''"));
        }

        public static bool IsSupportedUrl(string url)
        {
            if (string.IsNullOrWhiteSpace(url)) return false;

            // Scheme prefixes are matched without regard to case and only at the start of the
            // string.
            return url.IndexOf("https://", StringComparison.OrdinalIgnoreCase) == 0 ||
                   url.IndexOf("http://", StringComparison.OrdinalIgnoreCase) == 0 ||
                   url.IndexOf("dmfs://", StringComparison.OrdinalIgnoreCase) == 0 ||
                   url.IndexOf("dmf://", StringComparison.OrdinalIgnoreCase) == 0;
        }

        public static string ConvertProtocolLinkToUrl(string url)
        {
            if (string.IsNullOrWhiteSpace(url)) return string.Empty;

            // Replaces the protocol for list link to open it correctly in the web browser
            // Use Regex because of case
            url = Regex.Replace(url, "^dmfs://", "https://", RegexOptions.IgnoreCase);
            url = Regex.Replace(url, "^dmf://", "http://", RegexOptions.IgnoreCase);

            return url;
        }
    }
}
