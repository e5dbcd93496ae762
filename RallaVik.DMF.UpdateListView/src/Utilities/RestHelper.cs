/*
 * Calls the SharePoint REST API through RequestHelper and unwraps each response from its d
 * envelope. GetSitesAsync pages through a search for site collections under a web application,
 * filters and de-duplicates the rows in ProcessSiteCollectionSearchData, and returns them sorted
 * by title. GetContextViewModelForUrlAsync turns an address into a Site, Web or List view model:
 * it asks ContextInfo for the site and web that contain the address, then fetches titles and, when
 * needed, list metadata. On failure both methods log and return an empty list or null instead of
 * throwing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using RallaVik.DMF.UpdateListView.DataModels.Rest;
using RallaVik.DMF.UpdateListView.ViewModels;
using Web = RallaVik.DMF.UpdateListView.DataModels.Rest.Web;

namespace RallaVik.DMF.UpdateListView.Utilities
{
    internal static class RestHelper
    {
        /// <summary>
        /// Deserializes the body as RootObject&lt;T&gt; and returns only its d payload; PostAsync
        /// does the same for POST requests.
        /// </summary>
        private static async Task<T> GetAsync<T>(string requestUrl)
        {
            var root = await RequestHelper.GetAsync<RootObject<T>>(requestUrl);
            return root.d;
        }
        private static async Task<T> PostAsync<T>(string requestUrl, string content)
        {
            var root = await RequestHelper.PostAsync<RootObject<T>>(requestUrl, content);
            return root.d;
        }
        internal static async Task<IList<Web>> GetSitesAsync(string webAppUrl)
        {
            var sites = new List<Web>();

            try
            {
                // Search returns at most rowlimit rows per request, and the paging loop below
                // steps by the same count, so no rows are skipped or repeated.
                const int maxRowCount = 500;
                // Searches for items whose content class is STS_Site and whose path lies under
                // webAppUrl, asking for up to maxRowCount rows with duplicate trimming turned off
                // and using the fixed result source given by sourceid.
                var requestUrl = string.Join(string.Empty, $"{webAppUrl}/_api/search/query?",
                    $"querytext='contentclass:\"STS_Site\" Path:\"{webAppUrl}\"'",
                    "&selectproperties='Path,SiteId,Title,contentclass'",
                    "&trimduplicates=false", $"&rowlimit={maxRowCount}",
                    "&Properties='EnableDynamicGroups:true'",
                    "&sourceid='8413cd39-2156-4e00-b54d-11efd9abdb89'");
                var searchData = await GetAsync<SearchResults>(requestUrl);

                // TotalRows counts every match, not just the rows on this page, and decides
                // whether more pages are fetched.
                var totalSites = searchData.query.PrimaryQueryResult.RelevantResults.TotalRows;

                ProcessSiteCollectionSearchData(searchData, ref sites);

                if (totalSites <= maxRowCount) return sites.OrderBy(s => s.Title).ToList();

                // The first page already holds rows 0 to 499, so the loop starts at page 1. With
                // 1200 matches batchesCount is 3: startRow becomes 500, then 1000, then 1500,
                // which exceeds 1200 and ends the loop, so three requests are made in all.
                var batchesCount = (int)Math.Ceiling(totalSites / Convert.ToDouble(maxRowCount));

                for (var i = 1; i <= batchesCount; i++)
                {
                    var startRow = maxRowCount * i;
                    if (startRow > totalSites) break;

                    var batchSearchData = await GetAsync<SearchResults>($"{requestUrl}&startRow={startRow.ToString(CultureInfo.InvariantCulture)}");

                    ProcessSiteCollectionSearchData(batchSearchData, ref sites);
                }

                return sites.OrderBy(s => s.Title).ToList();
            }
            catch (Exception ex)
            {
                // Any failure, including a response that has no PrimaryQueryResult, discards the
                // rows collected so far and yields an empty list.
                await Logging.LogAsync($"Could not get Site Collections using search Message:\"{ex.Message}\"");
                return new List<Web>();
            }
        }
        /// <summary>
        /// Adds one Web per qualifying row to sites. A row is skipped unless contentclass is
        /// exactly STS_Site, SiteId parses as a Guid, and Title and OriginalPath are both
        /// non-empty.
        /// </summary>
        private static void ProcessSiteCollectionSearchData(SearchResults searchData, ref List<Web> sites)
        {
            foreach (var row in searchData.query.PrimaryQueryResult.RelevantResults.Table.Rows.results)
            {
                try
                {
                    // Cell keys are compared case-sensitively, so the names passed below must
                    // match the response exactly. A row with a repeated key throws here, and the
                    // catch below logs it and moves on to the next row.
                    var itemData = row.Cells.results.ToDictionary(item => item.Key, item => item.Value);

                    // ReSharper disable once StringLiteralTypo
                    if (!TryGetSearchResultKeyValue(itemData, "contentclass", out var contentClass)
                        || !contentClass.Equals("STS_Site")) continue;

                    // ReSharper disable once StringLiteralTypo
                    if (!TryGetSearchResultKeyValue(itemData, "SiteId", out var siteIdStr)
                         || !Guid.TryParse(siteIdStr, out _))
                    {
                        // site is not valid
                        continue;
                    }

                    // ReSharper disable once StringLiteralTypo
                    if (!TryGetSearchResultKeyValue(itemData, "Title", out var siteTitle)) continue;
                    // ReSharper disable once StringLiteralTypo
                    if (!TryGetSearchResultKeyValue(itemData, "OriginalPath", out var siteUrl)) continue;

                    siteUrl = siteUrl?.TrimEnd('/');

                    if (string.IsNullOrWhiteSpace(siteUrl)) continue;

                    var site = new Web { Title = siteTitle, Url = siteUrl };

                    // URLs are compared without regard to case, so a site that comes back on more
                    // than one page is kept only once.
                    if (sites.Any(s => s.Url.Equals(siteUrl, StringComparison.OrdinalIgnoreCase))) continue;

                    sites.Add(site);
                }
                catch (Exception ex)
                {
                    Logging.LogException(ex);
                }
            }
        }
        /// <summary>
        /// Returns true only when the key exists and has a non-empty value; value is never null on
        /// return, and a missing key is logged.
        /// </summary>
        private static bool TryGetSearchResultKeyValue(IDictionary<string, string> collection, string key, out string value)
        {
            try
            {
                if (!collection.ContainsKey(key))
                {
                    Logging.Log($"Collection does not contain key {key}");
                    value = string.Empty;
                    return false;
                }
                value = collection[key] ?? string.Empty;
                return !string.IsNullOrEmpty(value);
            }
            catch (Exception ex)
            {
                Logging.LogException(ex);
                value = string.Empty;
                return false;
            }
        }
        /// <summary>
        /// Returns a Site when url is the site collection itself, a Web when its path matches the
        /// web that contains it, and otherwise a List looked up by path; null means a step failed
        /// and was logged.
        /// </summary>
        internal static async Task<SelectableSharePointObject> GetContextViewModelForUrlAsync(string url)
        {
            try
            {
                url = url.TrimEnd('/');
                // ContextInfo maps any address inside a site to the full URLs of its site
                // collection and of the web that contains it.
                var contextInfo = await PostAsync<ContextInfo>($"{url}/_api/ContextInfo", string.Empty);
                var contextWebInformation = contextInfo?.GetContextWebInformation;

                if (contextWebInformation == null)
                {
                    await Logging.LogAsync($"Could not retrieve information from ContextInfo");
                    return null;
                }
                var siteUrl = contextWebInformation.SiteFullUrl?.TrimEnd('/');
                var webUrl = contextWebInformation.WebFullUrl?.TrimEnd('/');

                if (string.IsNullOrWhiteSpace(siteUrl) || string.IsNullOrWhiteSpace(webUrl))
                {
                    await Logging.LogAsync($"SiteUrl or WebUrl is empty");
                    return null;
                }

                // ReSharper disable once StringLiteralTypo
                const string select = "$select=Title";
                var rootWeb = await GetAsync<ViewModels.Web>($"{siteUrl}/_api/site/RootWeb?{select}");
                var siteTitle = rootWeb?.Title;

                if (string.IsNullOrWhiteSpace(siteTitle))
                {
                    await Logging.LogAsync($"Site Title is empty");
                    return null;
                }

                var siteSelectableObject = new Site(siteUrl, siteTitle);

                if (siteUrl.Equals(url, StringComparison.OrdinalIgnoreCase)) return siteSelectableObject;

                var webServerRelativeUrl = UrlUtility.GetServerRelativeUrl(webUrl);
                var objServerRelativeUrl = UrlUtility.GetServerRelativeUrl(url);

                if (webServerRelativeUrl.Equals(objServerRelativeUrl, StringComparison.OrdinalIgnoreCase))
                {
                    var web = await GetAsync<ViewModels.Web>($"{webUrl}/_api/web?{select}");
                    return new ViewModels.Web(siteUrl, siteTitle, webUrl, web.Title);
                }

                // GetList receives the path through the @v alias, quoted and escaped by
                // EscapeDataString. The expand and select parts return the title, root folder and
                // parent web in a single call.
                const string listApiPath =
                    // ReSharper disable once StringLiteralTypo
                    "_api/web/GetList(@v)?$expand=RootFolder,ParentWeb&$select=Title,ParentWeb,ParentWeb/Url,ParentWeb/Title,RootFolder,RootFolder/ServerRelativeUrl&@v=";

                // ReSharper disable once StringLiteralTypo
                var list = await GetAsync<DataModels.Rest.List>($"{webUrl}/{listApiPath}'{UrlUtility.EscapeDataString(objServerRelativeUrl)}'");

                if (list == null
                    || string.IsNullOrWhiteSpace(list.RootFolder?.ServerRelativeUrl)
                    || string.IsNullOrWhiteSpace(list.Title))
                {
                    await Logging.LogAsync($"Could not retrieve List information");
                    return null;
                }

                if (list.ParentWeb == null || string.IsNullOrWhiteSpace(list.ParentWeb.Title) || string.IsNullOrWhiteSpace(list.ParentWeb.Url))
                {
                    await Logging.LogAsync($"Could not retrieve List.ParentWeb information");
                    return null;
                }

                var host = UrlUtility.GetServerUrl(siteUrl);
                return new ViewModels.List(siteUrl, siteTitle, list.ParentWeb.Url, list.ParentWeb.Title,
                   host + list.RootFolder.ServerRelativeUrl, list.Title);
            }
            catch (Exception ex)
            {
                await Logging.LogExceptionAsync(ex);
                return null;
            }
        }
    }
}
