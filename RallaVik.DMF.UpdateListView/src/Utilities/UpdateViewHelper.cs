/*
 * Finds SharePoint lists whose views match a set of view-query rewrite rules, then applies those
 * rewrites. A search loads a web, its lists and optionally every descendant web through the client
 * object model, keeping lists that pass the title and view filters as selectable items. An update
 * groups the selected items by web URL, opens one client context per web, loads each list with its
 * views, and rewrites each configured view's ViewQuery, saving it unless ReportOnly is set. Pause,
 * Resume and Stop steer both runs through a shared completion source and a flag that the loops
 * check between steps.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using RallaVik.DMF.UpdateListView.DataModels.Config;
using RallaVik.DMF.UpdateListView.ViewModels;
using Microsoft.SharePoint.Client;
using Web = Microsoft.SharePoint.Client.Web;
using List = Microsoft.SharePoint.Client.List;
using Site = Microsoft.SharePoint.Client.Site;

namespace RallaVik.DMF.UpdateListView.Utilities
{
    using View = Microsoft.SharePoint.Client.View;

    internal class UpdateViewHelper
    {
        /// <summary>
        /// One permit, so a second UpdateListsAsync call waits until the running one releases it in
        /// its finally block.
        /// </summary>
        private readonly SemaphoreSlim _updateSemaphoreSlim = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Null while running; while paused it holds an uncompleted source that WaitForPause awaits
        /// until Resume or Stop completes it.
        /// </summary>
        private TaskCompletionSource<bool> _pauseTaskCompletionSource;
        /// <summary>
        /// Called with each child web as it is searched and with the first list of each web group
        /// as its update starts; null means no progress reporting.
        /// </summary>
        public Action<SelectableSharePointObject> TaskUpdate { get; set; }

        internal bool Stopped { get; private set; }
        internal bool Paused { get; private set; }
        internal bool ReportOnly { get; set; }

        internal async Task<IList<SelectableSharePointObject>> SearchForListsAsync(
            string webUrl,
            IDictionary<string, bool> listTitles,
            IDictionary<string, ViewXmlConfiguration> viewXmlConfigurations,
            bool recursiveSearch)
        {
            try
            {
                var results = new List<SelectableSharePointObject>();
                using (var context = await InteropHelper.GetAuthenticatedContextAsync(webUrl))
                {
                    var site = context.Site;
                    var web = context.Web;
                    // Only queued here: the site URL and root web title are fetched by the
                    // ExecuteQueryAsync in the private overload and read later when list items are
                    // built.
                    context.Load(site, s => s.Url, s => s.RootWeb.Title);
                    var resultsForWeb = await SearchForListsAsync(context, site, web, listTitles, viewXmlConfigurations, recursiveSearch);
                    results.AddRange(resultsForWeb);
                }
                return results;
            }
            catch (Exception e)
            {
                await Logging.LogExceptionAsync(e);
                return new List<SelectableSharePointObject>();
            }
        }

        internal async Task UpdateListsAsync(IList<SelectableSharePointObject> viewModelLists, IDictionary<string, ViewXmlConfiguration> viewXmlConfigurations)
        {
            try
            {
                await _updateSemaphoreSlim.WaitAsync();
                // Grouping is case-insensitive on web URL, so items differing only in URL casing
                // share one context; items that are not lists are dropped.
                var lists = GetWebUrlGroupedLists(viewModelLists);
                foreach (var webUrlListKvp in lists) await UpdateListAsync(webUrlListKvp.Key, webUrlListKvp.Value, viewXmlConfigurations);
            }
            catch (Exception e)
            {
                await Logging.LogExceptionAsync(e);
            }
            finally { _updateSemaphoreSlim.Release(); }
        }

        internal void Pause()
        {
            // Completing the old source first releases anything still waiting on an earlier pause
            // before a fresh, uncompleted source replaces it.
            _pauseTaskCompletionSource?.SetResult(true);
            Paused = true;
            _pauseTaskCompletionSource = new TaskCompletionSource<bool>();
        }

        internal void Resume()
        {
            _pauseTaskCompletionSource?.SetResult(true);
            _pauseTaskCompletionSource = null;
            Paused = false;
        }

        internal void Stop()
        {
            // Setting the flag before resuming means loops woken from a pause see Stopped at once
            // and return; nothing in this class sets it back to false.
            Stopped = true;
            Resume();
        }

        internal async Task WaitForPause()
        {
            if (_pauseTaskCompletionSource == null) return;
            await _pauseTaskCompletionSource.Task;
        }

        /// <summary>
        /// Loads the web, its lists and, when recursing, the child webs in one round trip; each
        /// must be requested before ExecuteQueryAsync because their members are only readable
        /// afterwards.
        /// </summary>
        private async Task<IList<SelectableSharePointObject>> SearchForListsAsync(
                       ClientContext context,
                       Site site,
                       Web web,
                       IDictionary<string, bool> listTitles,
                       IDictionary<string, ViewXmlConfiguration> viewXmlConfigurations,
                       bool recursiveSearch)
        {
            var results = new List<SelectableSharePointObject>();

            context.Load(web, w => w.Url, w => w.Title);
            ListCollection listCollection = web.Lists;
            // Title, root folder URL and Views are what the filters and item construction read
            // after the query runs; other list members are not loaded.
            context.Load(listCollection, lists => lists.Include(l => l.Title, l => l.RootFolder.ServerRelativeUrl, l => l.Views));
            WebCollection webCollection = null;
            if (recursiveSearch)
            {
                webCollection = web.Webs;
                context.Load(webCollection);
            }

            // One round trip covers the site values queued by the caller, the web, its lists and,
            // when recursing, its child webs.
            await context.ExecuteQueryAsync();

            foreach (var list in listCollection)
            {
                await AddListToResultsAsync(site, web, list, listTitles, viewXmlConfigurations, results);
            }
            if (recursiveSearch)
            {
                // Child webs are searched one at a time, each with its own query, depth first.
                var recursiveResults = await SearchChildWebs(context, site, webCollection, listTitles, viewXmlConfigurations);
                results.AddRange(recursiveResults);
            }
            return results;
        }

        private async Task AddListToResultsAsync(Site site,
                                     Web web,
                                     List list,
                                     IDictionary<string, bool> listTitles,
                                     IDictionary<string, ViewXmlConfiguration> viewXmlConfigurations,
                                     ICollection<SelectableSharePointObject> results)
        {
            try
            {
                // Checked once per list, so a pause or stop takes effect between lists of a web.
                await WaitForPause();
                if (Stopped) return;

                if (!ListPassesFilters(list, listTitles, viewXmlConfigurations)) return;

                // The server part of the site URL is prefixed to the server-relative folder path
                // to give an absolute root folder URL.
                var rootFolderPath = UrlUtility.GetServerUrl(site.Url) + list.RootFolder.ServerRelativeUrl;
                var viewModelList = new ViewModels.List(site.Url, site.RootWeb.Title, web.Url, web.Title, rootFolderPath, list.Title);
                results.Add(viewModelList);
            }
            catch (Exception e)
            {
                // A failure on one list is logged and the search continues with the next.
                await Logging.LogExceptionAsync(e);
            }
        }

        private async Task<IList<SelectableSharePointObject>> SearchChildWebs(
                       ClientContext context,
                       Site site,
                       WebCollection webs,
                       IDictionary<string, bool> listTitles,
                       IDictionary<string, ViewXmlConfiguration> viewXmlConfigurations)
        {
            var results = new List<SelectableSharePointObject>();
            foreach (var childWeb in webs)
            {
                try
                {
                    await WaitForPause();
                    // Returning here still hands back what earlier child webs produced.
                    if (Stopped) return results;

                    // Child webs are reported with an empty root web title.
                    TaskUpdate?.Invoke(new ViewModels.Web(site.Url, string.Empty, childWeb.Url, childWeb.Title));
                    var childWebResults = await SearchForListsAsync(context, site, childWeb, listTitles, viewXmlConfigurations, true);
                    results.AddRange(childWebResults);
                }
                catch (Exception e)
                {
                    await Logging.LogExceptionAsync(e);
                }
            }

            return results;
        }

        private static bool ListPassesFilters(List list, IDictionary<string, bool> listTitles, IDictionary<string, ViewXmlConfiguration> viewXmlConfigurations)
        {
            // When any title is marked true the dictionary acts as an allow-list: with
            // {"Documents": true, "Tasks": false}, "Documents" passes, "Tasks" fails and "Pages"
            // fails for being absent. With only {"Tasks": false}, "Pages" passes and "Tasks"
            // fails. Key matching follows the caller's dictionary comparer.
            if (listTitles.Any(l => l.Value) && !listTitles.ContainsKey(list.Title)) return false;
            if (listTitles.ContainsKey(list.Title) && !listTitles[list.Title]) return false;
            if (listTitles.Any(l => l.Value) && !listTitles.ContainsKey(list.Title) && !listTitles[list.Title]) return false;
            return ViewsPassFilters(list.Views, viewXmlConfigurations);
        }

        /// <summary>
        /// A list passes when some view has a valid config and either the config sets the whole
        /// XML, the query contains ExistingXml, or the view is not already updated. A view
        /// containing neither fragment therefore passes here and is later reported as a non-match
        /// by UpdateViewAsync.
        /// </summary>
        private static bool ViewsPassFilters(ViewCollection views, IDictionary<string, ViewXmlConfiguration> viewXmlConfigurations)
        {
            foreach (var view in views)
            {
                if (!TryGetConfigForView(view.Title, viewXmlConfigurations, out var config)) continue;
                if (!config.IsValid) continue;
                if (config.SetXml) return true;

                if (IsValidXmlMatch(view.ViewQuery, config)) return true;

                if (!IsViewAlreadyUpdated(view.ViewQuery, config)) return true;
            }
            return false;
        }

        private static string GetViewKey(string viewTitle, IEnumerable<string> viewTitlesToRun)
        {
            // Case-insensitive, so the view "All Items" picks the key "all items"; null when no
            // key matches.
            return viewTitlesToRun.FirstOrDefault(v => v.Equals(viewTitle, StringComparison.OrdinalIgnoreCase));
        }

        private static bool TryGetConfigForView(string viewTitle, IDictionary<string, ViewXmlConfiguration> viewXmlConfigurations, out ViewXmlConfiguration viewConfig)
        {
            viewConfig = null;

            var viewKey = GetViewKey(viewTitle, viewXmlConfigurations.Keys);
            if (string.IsNullOrWhiteSpace(viewKey)) return false;
            viewConfig = viewXmlConfigurations[viewKey];

            // A key mapped to a null config counts as having no config.
            return viewConfig != null;
        }

        private static bool IsViewAlreadyUpdated(string viewQuery, ViewXmlConfiguration config)
        {
            // Already updated means the old fragment is gone and the new one present, as judged by
            // XmlHelper.Contains.
            return (!XmlHelper.Contains(viewQuery, config.ExistingXml) && XmlHelper.Contains(viewQuery, config.NewXml));
        }

        private async Task UpdateListAsync(string webUrl, IList<ViewModels.List> viewModelLists, IDictionary<string, ViewXmlConfiguration> viewXmlConfigurations)
        {
            try
            {
                await WaitForPause();
                if (Stopped) return;

                // FirstOrDefault gives null for an empty group.
                TaskUpdate?.Invoke(viewModelLists.FirstOrDefault());
                using (var context = await InteropHelper.GetAuthenticatedContextAsync(webUrl))
                {
                    // A failure loading any list escapes to the catch below, which skips the rest
                    // of this web's group.
                    var dict = await GetCorrespondingListsAsync(context, viewModelLists);

                    await WaitForPause();
                    if (Stopped) return;

                    await UpdateListsAsync(context, dict, viewXmlConfigurations);
                }
            }
            catch (Exception e)
            {
                await Logging.LogExceptionAsync(e);
            }
        }

        private static IDictionary<string, IList<ViewModels.List>> GetWebUrlGroupedLists(IEnumerable<SelectableSharePointObject> viewModelLists)
        {
            var lists = new Dictionary<string, IList<ViewModels.List>>(StringComparer.OrdinalIgnoreCase);
            foreach (var selectableViewModel in viewModelLists)
            {
                if (!(selectableViewModel is ViewModels.List viewModelList)) continue;
                if (lists.ContainsKey(viewModelList.WebUrl)) lists[viewModelList.WebUrl].Add(viewModelList);
                else lists.Add(viewModelList.WebUrl, new List<ViewModels.List> { viewModelList });
            }
            return lists;
        }

        private async Task<IDictionary<ViewModels.List, List>> GetCorrespondingListsAsync(ClientContext context, IEnumerable<ViewModels.List> viewModelLists)
        {
            var dict = new Dictionary<ViewModels.List, List>();
            foreach (var viewModelList in viewModelLists)
            {
                await WaitForPause();
                // Stopping here returns the lists loaded so far; the caller's own Stopped check
                // then skips updating them.
                if (Stopped) return dict;

                // Lists are looked up by the server-relative URL recorded during the search, with
                // one round trip per list.
                var list = context.Web.GetList(viewModelList.ServerRelativeUrl);
                context.Load(list.Views);
                context.Load(list, l => l.Title);
                await context.ExecuteQueryAsync();
                dict.Add(viewModelList, list);

            }
            return dict;
        }

        private async Task UpdateListsAsync(ClientRuntimeContext context, IDictionary<ViewModels.List, List> collection, IDictionary<string, ViewXmlConfiguration> viewXmlConfigurations)
        {
            foreach (var kvp in collection)
            {
                var viewModel = kvp.Key;
                try
                {
                    viewModel.Updating = true;
                    await WaitForPause();
                    // Returning inside the try still runs the finally, so the list current when
                    // Stop arrived is marked complete while later ones are left untouched.
                    if (Stopped) return;

                    await UpdateViewsAsync(context, viewModel, kvp.Value, viewXmlConfigurations);
                }
                catch (Exception e)
                {
                    // Errors go onto the list's view model rather than the log, so one list's
                    // failure does not stop the others.
                    viewModel.UpdateErrors.Add(e.Message);
                }
                finally { viewModel.UpdateComplete = true; }
            }
        }

        private async Task UpdateViewsAsync(ClientRuntimeContext context, ViewModels.List listViewModel, List list, IDictionary<string, ViewXmlConfiguration> viewXmlConfigurations)
        {
            // Every loaded view is visited; views without a matching config are skipped in
            // UpdateViewAsync.
            foreach (var view in list.Views)
            {
                await WaitForPause();
                if (Stopped) return;

                await UpdateViewAsync(context, listViewModel, view, viewXmlConfigurations);
            }
        }

        private async Task UpdateViewAsync(ClientRuntimeContext context, ViewModels.List listViewModel, View view, IDictionary<string, ViewXmlConfiguration> viewXmlConfigurations)
        {
            try
            {
                if (Stopped) return;

                if (!TryGetConfigForView(view.Title, viewXmlConfigurations, out var config)) return;
                // Views that already carry the new fragment without the old one are left alone
                // silently; any other non-match is recorded as an error along with the current
                // query.
                if (!IsValidXmlMatch(view.ViewQuery, config))
                {
                    if (!IsViewAlreadyUpdated(view.ViewQuery, config))
                        listViewModel.UpdateErrors.Add($"View \"{view.Title}\" not updated ViewQuery did not match Query:{Environment.NewLine}{view.ViewQuery}");
                    return;
                }

                var resultingXml = GetResultingXml(view.ViewQuery, config);
                // ViewQuery is changed on the client object even in ReportOnly mode, but it is
                // only sent to the server when ReportOnly is false.
                view.ViewQuery = resultingXml;
                if (!ReportOnly)
                {
                    view.Update();
                    await context.ExecuteQueryAsync();
                }
                // The title is recorded in both modes, so in report mode UpdatedViews lists the
                // views that would change.
                listViewModel.UpdatedViews.Add(view.Title);
            }
            catch (Exception e)
            {
                // A failure on one view is recorded and the remaining views still run.
                listViewModel.UpdateErrors.Add($"View \"{view.Title}\" Exception: {e.Message}");
            }
        }

        private static bool IsValidXmlMatch(string viewQuery, ViewXmlConfiguration config)
        {
            // An invalid config never matches; a SetXml config matches any query.
            if (!config.IsValid) return false;
            return config.SetXml || XmlHelper.Contains(viewQuery, config.ExistingXml);
        }

        private static string GetResultingXml(string viewQuery, ViewXmlConfiguration config)
        {
            // With SetXml false, the ExistingXml fragment inside the query is replaced by NewXml;
            // with SetXml true, the query is discarded and normalized NewXml becomes the whole
            // query.
            if (!config.SetXml) return XmlHelper.Replace(viewQuery, config.ExistingXml, config.NewXml);
            return XmlHelper.NormalizeXml(config.NewXml);
        }
    }
}
