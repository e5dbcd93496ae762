/*
 * Drives a desktop view model that finds SharePoint site collections, webs and lists, lets the
 * user select them and set up view definitions, and then runs an update over the selected lists.
 * Each async entry point that loads, imports or runs first waits on one single-slot semaphore, so
 * only one of them works at a time, and sets Loading or Updating so bound controls react. The
 * Sites, Webs and Lists collections form a chain: a site change clears webs and lists, a web
 * change clears lists, and a list selection change rebuilds webs and sites from the selected
 * lists. State is derived from these flags and selections, and RunAsync steps through loading
 * sites, loading lists and updating until State stops changing.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using RallaVik.DMF.UpdateListView.DataModels.Config;
using RallaVik.DMF.UpdateListView.DataModels.Rest;
using RallaVik.DMF.UpdateListView.Utilities;

namespace RallaVik.DMF.UpdateListView.ViewModels
{
    public class Main : ViewModelBase
    {
        /// <summary>
        /// One-slot gate shared by the config, URL, CSV, view, load and run entry points; each
        /// acquires it before touching the collections and releases it in a finally, so a second
        /// request waits instead of interleaving.
        /// </summary>
        private readonly SemaphoreSlim _que = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Replaced as a whole by SetConfig; the web app URL, views and saved selections are all
        /// read through it, which is why SetConfig rebuilds the UI collections straight after
        /// swapping it.
        /// </summary>
        private AppConfiguration Config { get; set; } = new AppConfiguration();

        private string _loadingText = string.Empty;
        public string LoadingText
        {
            get => _loadingText;
            private set
            {
                // Null becomes empty, so bindings never receive null.
                _loadingText = value ?? string.Empty;
                OnPropertyChanged(nameof(LoadingText));
            }
        }

        private string _supplementaryLoadingText = string.Empty;
        public string SupplementaryLoadingText
        {
            get => _supplementaryLoadingText;
            internal set
            {
                _supplementaryLoadingText = value ?? string.Empty;
                OnPropertyChanged(nameof(SupplementaryLoadingText));
            }
        }

        /// <summary>
        /// Backs Loading; the computed properties below depend on it and have no setters of their
        /// own to raise change notifications.
        /// </summary>
        private bool _loading;
        /// <summary>
        /// Context: Populating values (site collections, webs, lists)
        /// </summary>
        public bool Loading
        {
            get => _loading;
            private set
            {
                _loading = value;
                OnPropertyChanged(nameof(Loading));
                OnPropertyChanged(nameof(NotLoading));
                OnPropertyChanged(nameof(CommandsEnabled));
                OnPropertyChanged(nameof(CanBreak));
                OnPropertyChanged(nameof(CanPause));
                OnPropertyChanged(nameof(CanRun));
                // Only switching Loading off clears the texts; switching it on keeps whatever
                // LoadingText the caller set just before, as LoadSitesTaskAsync does.
                if (value) return;
                LoadingText = string.Empty;
                SupplementaryLoadingText = string.Empty;
            }
        }

        /// <summary>
        /// Context: Free to start an action (not in the middle of an action)
        /// </summary>
        public bool NotLoading => !Loading && !Updating;

        /// <summary>
        /// Context: Free to start an action (not in the middle of an action)
        /// </summary>
        public bool CommandsEnabled => NotLoading;

        private bool _updating;
        /// <summary>
        /// Context: Updating values (Updating SharePoint)
        /// </summary>
        public bool Updating
        {
            get => _updating;
            private set
            {
                _updating = value;
                OnPropertyChanged(nameof(Updating));
                OnPropertyChanged(nameof(CommandsEnabled));
                OnPropertyChanged(nameof(CanBreak));
                OnPropertyChanged(nameof(CanPause));
                OnPropertyChanged(nameof(CanRun));
                OnPropertyChanged(nameof(NotLoading));
                // Starting an update drops a previous Completed so it cannot keep CanRun false.
                // This and the Completed setter each act only when the other flag is the opposite
                // value, so they do not loop: Updating=true with Completed=true sets
                // Completed=false, whose setter sees value=false and stops.
                if (Completed & value) Completed = false;
                if (value) return;
                LoadingText = string.Empty;
                SupplementaryLoadingText = string.Empty;
            }
        }

        public bool AutoRun { get; set; }

        /// <summary>
        /// Raised by UpdateConfigState together with the State change notification.
        /// </summary>
        internal EventHandler ConfigStageChanged;

        /// <summary>
        /// Context: Stops working the que
        /// </summary>
        public bool Paused
        {
            // Reads false whenever no helper exists, so pausing only has effect while a load or
            // update holds a live helper; the setter then forwards nothing but still raises the
            // notifications.
            get => UpdateViewHelper != null && UpdateViewHelper.Paused;
            set
            {
                if (value)
                    UpdateViewHelper?.Pause();
                else
                {
                    UpdateViewHelper?.Resume();
                }

                OnPropertyChanged(nameof(Paused));
                OnPropertyChanged(nameof(CanRun));
                OnPropertyChanged(nameof(CanPause));
            }
        }

        /// <summary>
        /// Context: Stops working the que
        /// </summary>
        public bool CanPause => CanBreak && UpdateViewHelper != null && !UpdateViewHelper.Paused;

        /// <summary>
        /// Context: Stops (breaks) the endless loop runner
        /// </summary>
        public bool CanBreak => (Loading || Updating) && UpdateViewHelper != null && !UpdateViewHelper.Stopped;

        private bool _completed;
        /// <summary>
        /// Context: Indicating we are done updating lists, waiting for next run...
        /// </summary>
        public bool Completed
        {
            get => _completed;
            private set
            {
                _completed = value;
                OnPropertyChanged(nameof(Completed));
                OnPropertyChanged(nameof(CanRun));
                // Marking a run completed also clears Updating, whose setter then blanks both
                // loading texts.
                if (value && Updating) Updating = false;
            }
        }

        /// <summary>
        /// Holds the last chosen value so the next helper created in UpdateListsAsync receives it;
        /// while a helper is alive the getter reports the helper's value instead.
        /// </summary>
        private bool _reportOnly = true;

        public bool ReportOnly
        {
            get => UpdateViewHelper != null ? UpdateViewHelper.ReportOnly : _reportOnly;
            set
            {
                if (UpdateViewHelper != null)
                {
                    UpdateViewHelper.ReportOnly = value;
                }
                _reportOnly = value;
                OnPropertyChanged(nameof(ReportOnly));
            }
        }

        /// <summary>
        /// Checks run in a fixed order: activity flags come first, then configuration gaps in the
        /// order a user must fill them. Because Updating is tested before Paused, a paused run
        /// still reports Running. Example: a URL and valid views but no selected site and no
        /// Config.Webs entry set to true gives SelectSites, even if lists exist.
        /// </summary>
        public State State
        {
            get
            {
                if (Loading) return State.Loading;
                if (Updating) return State.Running;
                if (Paused) return State.Paused;
                if (Completed) return State.Completed;
                if (string.IsNullOrWhiteSpace(WebAppUrl)) return State.WebAppUrlRequired;
                if (!HasValidViews) return State.ViewInfoRequired;
                if (!HasSelectedSites && !Config.Webs.Any(w => w.Value)) return State.SelectSites;
                if (!HasSelectedLists) return State.SelectLists;
                return State.ReadyToRun;
            }
        }

        public string WebAppUrl
        {
            get => Config.WebAppUrl;
            set
            {
                // Only what UrlUtility.GetServerUrl returns for the input is stored; every
                // collection and the view list are then rebuilt, since selections made under
                // another web app no longer apply.
                Config.WebAppUrl = UrlUtility.GetServerUrl(value ?? string.Empty);
                OnPropertyChanged(nameof(WebAppUrl));
                OnPropertyChanged(nameof(CanRun));
                ResetCollections();
            }
        }

        /// <summary>
        /// A collection of Sites selected within the UI
        /// </summary>
        public ObservableCollection<SelectableSharePointObject> Sites { get; } = new ObservableCollection<SelectableSharePointObject>();

        /// <summary>
        /// A collection of Webs selected within the UI
        /// </summary>
        public ObservableCollection<SelectableSharePointObject> Webs { get; } = new ObservableCollection<SelectableSharePointObject>();

        /// <summary>
        /// A collection of List selected within the UI
        /// </summary>
        public ObservableCollection<SelectableSharePointObject> Lists { get; } = new ObservableCollection<SelectableSharePointObject>();

        /// <summary>
        /// Computed from the items; notified by the Clear methods and the item handlers, not by the
        /// collection itself.
        /// </summary>
        public bool HasSelectedSites => Sites.Any(s => s.Selected);

        public bool HasValidViews => Config.HasLinkedViewConfig;

        /// <summary>
        /// While paused this reports true so the Run command acts as resume (see RunAsync);
        /// otherwise any activity or a finished run blocks it and the config has the final say.
        /// </summary>
        public bool CanRun
        {
            get
            {
                if (Paused) return true;
                if (Loading || Updating || Completed) return false;
                return Config.CanRun;
            }
        }

        private ObservableCollection<View> _views;
        /// <summary>
        /// Created lazily on first access and then reused, so bindings keep the same instance
        /// across ResetViews.
        /// </summary>
        public ObservableCollection<View> Views => _views ?? (_views = new ObservableCollection<View>());

        public bool HasSelectedWebs => Webs.Any(s => s.Selected);

        public bool HasSelectedLists => Lists.Any(s => s.Selected);

        private UpdateViewHelper _updateViewHelper;
        /// <summary>
        /// Assigning a helper first stops the previous one, so setting it to null at the end of a
        /// load or update also stops that helper, and a new helper never runs beside an old one.
        /// </summary>
        private UpdateViewHelper UpdateViewHelper
        {
            get => _updateViewHelper;
            set
            {
                _updateViewHelper?.Stop();
                _updateViewHelper = value;
                OnPropertyChanged(nameof(CanBreak));
                OnPropertyChanged(nameof(CanPause));
            }
        }

        public Main()
        {
            // A failed resolver setup is only logged; construction continues.
            if(!AssemblyResolver.EnsureAssemblyResolver()) Logging.Log($"EnsureAssemblyResolver Failure");
        }
        /// <summary>
        /// Path checks happen before the semaphore, so a blank or missing path returns without
        /// changing any state. Otherwise the file is read, deserialized and applied through
        /// SetConfig; an empty file or a failed deserialization returns early but still passes
        /// through the finally, which clears Loading, releases the gate and raises the state
        /// change.
        /// </summary>
        internal async Task OpenConfigFileAsync(string filePath, bool autoRun)
        {
            if (string.IsNullOrWhiteSpace(filePath)) return;
            if (!File.Exists(filePath)) return;
            try
            {
                await _que.WaitAsync();
                Loading = true;
                // AutoRun is cleared up front and restored from the argument only on the success
                // path, so any early return or exception leaves it false.
                AutoRun = false;
                Completed = false;
                var fileText = await FileHelper.ReadTextFileAsync(filePath);
                if (string.IsNullOrWhiteSpace(fileText))
                {
                    await Logging.LogAsync($"Could not open config at {filePath}");
                    return;
                }

                // A false flag or null config leaves the current configuration in place.
                var (itWorked, config) = await Serializer.DeserializeJsonAsync<AppConfiguration>(fileText);
                if (!itWorked || config == null) return;
                SetConfig(config);
                if (State == State.SelectLists && Config.ListTitles.Any())
                    await LoadListsTaskAsync(false);
                AutoRun = autoRun;
            }
            catch (Exception ex)
            {
                await Logging.LogExceptionAsync(ex);
            }
            finally
            {
                Loading = false;
                _que.Release();
                UpdateConfigState();
            }
        }

        /// <summary>
        /// Swaps in the new config, rebuilds sites, webs, lists and views from it, and clears a
        /// finished-run flag; null is ignored.
        /// </summary>
        internal void SetConfig(AppConfiguration config)
        {
            if (config == null) return;
            Config = config;
            ResetCollections();
            Completed = false;
        }

        /// <summary>
        /// Copies the config and writes the current UI selections into the copy: selected list
        /// titles first, then selected sites and webs by server-relative URL. When lists exist,
        /// Sites and Webs on this view model are rebuilt from the selected lists before being
        /// copied, so the exported site and web selections match the lists.
        /// </summary>
        internal AppConfiguration CloneConfig()
        {
            var clone = (AppConfiguration)Config.Clone();
            UpdateListTitlesForConfig(Lists, clone.ListTitles);
            // Example: two selected lists in one web leave one web and one site selected, and the
            // clone's Webs and Sites dictionaries each receive one URL set to true.
            if (Lists.Any())
            {
                ClearSites();
                ClearWebs();
                ResetWebsAndSitesFromLists();
            }

            UpdateSelectableObjectCollectionForConfig(Sites, clone.Sites);
            UpdateSelectableObjectCollectionForConfig(Webs, clone.Webs);
            return clone;
        }

        internal void ExportConfig(string filePath)
        {
            // The clone's ToString output is the file content; File.WriteAllText replaces any
            // existing file.
            File.WriteAllText(filePath, CloneConfig().ToString());
        }

        /// <summary>
        /// Replaces only the views and their XML configurations from another config file, keeping
        /// URL and selections; a file with no views changes nothing. The finally clears Loading and
        /// releases the gate.
        /// </summary>
        internal async Task ImportViewConfig(string filePath)
        {
            if (string.IsNullOrWhiteSpace(filePath)) return;
            if (!File.Exists(filePath)) return;
            try
            {
                await _que.WaitAsync();
                Loading = true;
                AutoRun = false;
                Completed = false;
                var fileText = await FileHelper.ReadTextFileAsync(filePath);
                if (string.IsNullOrWhiteSpace(fileText))
                {
                    await Logging.LogAsync($"Could not open config at {filePath}");
                    return;
                }

                var (itWorked, config) = await Serializer.DeserializeJsonAsync<AppConfiguration>(fileText);
                if (!itWorked || config == null) return;
                if (!config.Views.Any()) return;
                Config.Views = config.Views;
                Config.ViewXmlConfigurations = config.ViewXmlConfigurations;
                ResetViews();
            }
            catch (Exception ex)
            {
                await Logging.LogExceptionAsync(ex);
            }
            finally
            {
                Loading = false;
                _que.Release();
            }
        }

        /// <summary>
        /// Entries set to true are dropped first while false entries stay, since IgnoreItem treats
        /// false keys as exclusions; then each selected item's server-relative URL is set to true.
        /// Example: {"/a": true, "/b": false} with /c selected becomes {"/b": false, "/c": true};
        /// selecting /b would flip it to true.
        /// </summary>
        private static void UpdateSelectableObjectCollectionForConfig(IEnumerable<SelectableSharePointObject> collection,
            IDictionary<string, bool> configCollection)
        {
            foreach (var key in configCollection.Where(kvp => kvp.Value).Select(kvp => kvp.Key).ToList())
                configCollection.Remove(key);
            foreach (var w in collection.Where(s => s.Selected))
            {
                if (configCollection.ContainsKey(w.ServerRelativeUrl))
                    configCollection[w.ServerRelativeUrl] = true;
                else
                    configCollection.Add(w.ServerRelativeUrl, true);
            }
        }

        /// <summary>
        /// Same merge as above, but keyed by list title rather than URL.
        /// </summary>
        private static void UpdateListTitlesForConfig(IEnumerable<SelectableSharePointObject> collection,
            IDictionary<string, bool> configCollection)
        {
            foreach (var key in configCollection.Where(kvp => kvp.Value).Select(kvp => kvp.Key).ToList())
                configCollection.Remove(key);
            foreach (var w in collection.Where(s => s.Selected))
            {
                if (configCollection.ContainsKey(w.Title))
                    configCollection[w.Title] = true;
                else
                    configCollection.Add(w.Title, true);
            }
        }

        /// <summary>
        /// Sets the web app from any URL inside it and, unless told to start at the root, selects
        /// the site, web or list that URL resolves to. The parent collections are rebuilt from that
        /// selection. AutoRun is set only once the URL has resolved to a site, web or list.
        /// </summary>
        internal async Task OpenFromUrlAsync(string url, bool startAtWebAppRoot, bool autoRun)
        {
            // An empty URL returns before the gate is taken.
            if (string.IsNullOrEmpty(url)) return;
            try
            {
                await _que.WaitAsync();
                Loading = true;
                AutoRun = false;
                Completed = false;
                LoadingText = $"Loading from Url {url}";
                SupplementaryLoadingText = string.Empty;
                // Collections are cleared here and again by the WebAppUrl setter, which also
                // rebuilds the views from Config.
                ClearLists();
                ClearWebs();
                ClearSites();

                WebAppUrl = UrlUtility.GetServerUrl(url);
                // Starting at the root stops once the web app is set, leaving AutoRun false.
                if (startAtWebAppRoot) return;

                //Is the url a Site, or Web?
                var contextViewModel = await RestHelper.GetContextViewModelForUrlAsync(url);
                // The resolved object goes into the collection for its type. For a web, the site
                // is rebuilt from it; for a list, webs and sites are. Selected is set before the
                // handler is attached, so that assignment cannot trigger the clearing cascade
                // during setup.
                switch (contextViewModel)
                {
                    case Site site:
                        site.Selected = true;
                        site.PropertyChanged += Site_OnPropertyChanged;
                        Sites.Add(site);
                        break;
                    case Web web:
                        web.Selected = true;
                        web.PropertyChanged += Web_OnPropertyChanged;
                        Webs.Add(web);
                        ResetSitesFromWebs();
                        break;
                    case List list:
                        list.Selected = true;
                        list.PropertyChanged += List_OnPropertyChanged;
                        Lists.Add(list);
                        ResetWebsAndSitesFromLists();
                        break;
                }

                // A URL that resolves to nothing selects nothing, so it never starts a run.
                if (contextViewModel != null) AutoRun = autoRun;
            }
            catch (Exception ex)
            {
                await Logging.LogExceptionAsync(ex);
            }
            finally
            {
                Loading = false;
                _que.Release();
                UpdateConfigState();
            }
        }

        /// <summary>
        /// Writes a header row and then one row per List item; items of other types are skipped,
        /// and with no lists the file is not written at all.
        /// </summary>
        internal void ExportCsv(string filePath)
        {
            if (!Lists.Any()) return;
            var lines = new List<string>
                {List.ExportCsvHeaders()};
            foreach (var list in Lists)
                if (list is List castedList)
                    lines.Add(castedList.ExportAsCsv());
            File.WriteAllText(filePath, string.Join(Environment.NewLine, lines));
        }

        /// <summary>
        /// Lines are handed one at a time to AddListFromCsvLine; after the last line, webs and
        /// sites are rebuilt from whichever imported lists are selected. Unlike the other file
        /// entry points, the path is not checked first; any exception is logged and the finally
        /// still runs.
        /// </summary>
        internal async Task ImportCsvAsync(string filePath, bool autoRun)
        {
            try
            {
                await _que.WaitAsync();
                Loading = true;
                AutoRun = false;
                Completed = false;
                LoadingText = "Importing CSV";
                SupplementaryLoadingText = string.Empty;
                ClearLists();
                ClearWebs();
                ClearSites();
                await FileHelper.OpenFileByLineAsync(filePath, AddListFromCsvLine);
                ResetWebsAndSitesFromLists();
                AutoRun = autoRun;
            }
            catch (Exception ex)
            {
                await Logging.LogExceptionAsync(ex);
            }
            finally
            {
                Loading = false;
                _que.Release();
                UpdateConfigState();
            }
        }

        /// <summary>
        /// An exception on one line is logged and swallowed so the rest of the file is still
        /// imported; a null result for a line is skipped.
        /// </summary>
        private void AddListFromCsvLine(string line)
        {
            try
            {
                var list = List.CreateFromCsvImport(WebAppUrl, line);
                if (list == null) return;
                list.PropertyChanged += List_OnPropertyChanged;
                Lists.Add(list);
            }
            catch (Exception ex)
            {
                Logging.LogException(ex);
            }
        }

        /// <summary>
        /// Besides emptying the three selectable collections, this rebuilds Views from the current
        /// Config.
        /// </summary>
        private void ResetCollections()
        {
            ClearSites();
            ClearWebs();
            ClearLists();
            ResetViews();
        }

        /// <summary>
        /// Old views are unhooked before clearing. Only config views whose XML config name exists
        /// are shown; others stay in Config.Views but are hidden. Example: Views {"A": "x", "B":
        /// "y"} with only "x" in ViewXmlConfigurations shows only A.
        /// </summary>
        private void ResetViews()
        {
            foreach (var v in Views) v.PropertyChanged -= View_OnPropertyChanged;
            Views.Clear();
            foreach (var v in Config.Views)
                if (Config.ViewXmlConfigurations.ContainsKey(v.Value))
                {
                    var newView = new View(v.Key, v.Value, Config.ViewXmlConfigurations);
                    newView.PropertyChanged += View_OnPropertyChanged;
                    Views.Add(newView);
                }
            OnPropertyChanged(nameof(HasValidViews));
        }
        /// <summary>
        /// Adds one selected site per distinct SiteUrl among the selected webs, matched
        /// case-insensitively against FullUrl; items that are not Web are skipped.
        /// </summary>
        private void ResetSitesFromWebs()
        {
            ClearSites();
            foreach (var web in Webs.Where(l => l.Selected))
            {
                if (!(web is Web castWeb)) continue;
                if (Sites.Any(w => w.FullUrl.Equals(castWeb.SiteUrl, StringComparison.OrdinalIgnoreCase))) continue;
                var newSite = new Site(castWeb.SiteUrl, castWeb.SiteTitle) { Selected = true };
                newSite.PropertyChanged += Site_OnPropertyChanged;
                Sites.Add(newSite);
            }
        }

        /// <summary>
        /// Rebuilds Webs and Sites from the selected lists, deduplicating each by URL without case.
        /// Example: lists in two webs of one site collection yield two webs and one site. New items
        /// are selected before their handler is attached, so the rebuild cannot cascade back into
        /// Lists.
        /// </summary>
        private void ResetWebsAndSitesFromLists()
        {
            ClearSites();
            ClearWebs();
            foreach (var list in Lists.Where(l => l.Selected))
            {
                // Direct cast: everything this class adds to Lists is a List, since each add path
                // checks or creates that type.
                var castList = (List)list;
                if (!Webs.Any(w => w.FullUrl.Equals(castList.WebUrl, StringComparison.OrdinalIgnoreCase)))
                {
                    var newWeb = new Web(castList.SiteUrl, castList.SiteTitle, castList.WebUrl, castList.WebTitle) { Selected = true };
                    newWeb.PropertyChanged += Web_OnPropertyChanged;
                    Webs.Add(newWeb);
                }

                // An already-known site skips the block below; otherwise a selected site is
                // created for it.
                if (Sites.Any(w => w.FullUrl.Equals(castList.SiteUrl, StringComparison.OrdinalIgnoreCase))) continue;
                {
                    var newSite = new Site(castList.SiteUrl, castList.SiteTitle) { Selected = true };
                    newSite.PropertyChanged += Site_OnPropertyChanged;
                    Sites.Add(newSite);
                }
            }
        }
        /// <summary>
        /// Handlers are removed before clearing so the discarded objects can no longer call back
        /// into this view model.
        /// </summary>
        private static void ClearObservableCollection(ObservableCollection<SelectableSharePointObject> collection, PropertyChangedEventHandler eventToClear)
        {
            foreach (var c in collection)
                c.PropertyChanged -= eventToClear;
            collection.Clear();
        }

        private void ClearAllCollections()
        {
            ClearSites();
            ClearWebs();
            ClearLists();
        }

        private void ClearSites()
        {
            ClearObservableCollection(Sites, Site_OnPropertyChanged);
            OnPropertyChanged(nameof(HasSelectedSites));
        }

        private void ClearWebs()
        {
            ClearObservableCollection(Webs, Web_OnPropertyChanged);
            OnPropertyChanged(nameof(HasSelectedWebs));
        }

        private void ClearLists()
        {
            ClearObservableCollection(Lists, List_OnPropertyChanged);
            OnPropertyChanged(nameof(HasSelectedLists));
        }

        /// <summary>
        /// Returns null for a blank title or one already used, ignoring case. The new view points
        /// at the first existing XML config name, or at its own title when none exist. Example: no
        /// XML configs and title "Tasks" gives a view and a Config.Views entry both pointing at
        /// "Tasks".
        /// </summary>
        internal View AddNewView(string title)
        {
            if (string.IsNullOrWhiteSpace(title)) return null;
            if (Views.Any(v => v.Title.Equals(title, StringComparison.OrdinalIgnoreCase))) return null;
            var xmlConfigName = !Config.ViewXmlConfigurations.Any()
                ? title
                : Config.ViewXmlConfigurations.Keys.First();
            var view = new View(title, xmlConfigName, Config.ViewXmlConfigurations);
            view.PropertyChanged += View_OnPropertyChanged;
            Views.Add(view);
            // The key can already exist when a config view was hidden by ResetViews for lacking
            // its XML config; it is then overwritten.
            if (!Config.Views.ContainsKey(title))
                Config.Views.Add(title, xmlConfigName);
            else
                Config.Views[title] = xmlConfigName;
            ViewsCollectionChanged();
            return view;
        }

        /// <summary>
        /// Removes the view from Views and Config.Views, and drops its XML config only when no
        /// remaining view uses it. Example: with A and B both on "x", removing A keeps "x";
        /// removing B afterwards deletes "x".
        /// </summary>
        internal void RemoveView(string title)
        {
            if (string.IsNullOrWhiteSpace(title)) return;
            var view = Views.FirstOrDefault(v => v.Title.Equals(title, StringComparison.OrdinalIgnoreCase));
            if (view == null) return;
            var configName = view.ViewXmlConfigName;
            Views.Remove(view);
            Config.Views.Remove(view.Title);
            if (string.IsNullOrWhiteSpace(configName) ||
                Views.Any(v => v.ViewXmlConfigName.Equals(configName)))
            {
                ViewsCollectionChanged();
                return; //The xml config is not single-use and can't be removed
            }

            Config.ViewXmlConfigurations.Remove(configName);
            ViewsCollectionChanged();
        }

        /// <summary>
        /// The list search depends on the view configs, so a change to the views discards found
        /// lists and webs whenever any list or web is selected; sites are kept.
        /// </summary>
        private void ViewsCollectionChanged()
        {
            OnPropertyChanged(nameof(HasValidViews));
            if (!(HasSelectedLists || HasSelectedWebs)) return;
            ClearLists();
            ClearWebs();
        }

        /// <summary>
        /// Notifies State and then raises ConfigStageChanged for external listeners.
        /// </summary>
        internal void UpdateConfigState()
        {
            OnPropertyChanged(nameof(State));
            ConfigStageChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Shows the text for three seconds, then blanks LoadingText whatever it holds at that
        /// point.
        /// </summary>
        internal async Task SetTempLoadingTextAsync(string text)
        {
            LoadingText = text;
            await Task.Delay(3000);
            LoadingText = string.Empty;
        }

        /// <summary>
        /// A paused run still holds the gate while it waits, so resuming is done here directly
        /// rather than through QueRunAsync, which would wait on that gate.
        /// </summary>
        internal async Task RunAsync()
        {
            if (!CanRun) return;
            if (Paused)
            {
                Paused = false;
                return;
            }

            await QueRunAsync();
        }

        /// <summary>
        /// Holds the gate for the whole state sequence and logs any exception, so a failure ends
        /// the run without leaving the gate taken.
        /// </summary>
        private async Task QueRunAsync()
        {
            try
            {
                await _que.WaitAsync();
                await RunStateTasksAsync();
            }
            catch (Exception ex)
            {
                await Logging.LogExceptionAsync(ex);
            }
            finally
            {
                _que.Release();
            }
        }

        private async Task RunStateTasksAsync()
        {
            // State.None is never returned by State, so the first comparison in the overload below
            // never stops the sequence.
            await RunStateTasksAsync(State.None);
        }

        /// <summary>
        /// Runs the action for the current state and then recurses with that state, stopping once a
        /// step leaves State unchanged or State has no case here. Example: SelectSites loads and
        /// selects sites, giving SelectLists; lists are loaded and selected, giving ReadyToRun; the
        /// update ends in Completed; the Completed step clears Updating, and the next call sees
        /// Completed again and returns. If loading finds no sites, State stays SelectSites and the
        /// sequence ends.
        /// </summary>
        private async Task RunStateTasksAsync(State previousState)
        {
            var currentState = State;
            if (previousState == currentState && currentState != State.Loading) return;
            switch (currentState)
            {
                case State.SelectSites:
                    await LoadSitesTaskAsync(false);
                    SelectAll(Sites);
                    break;
                case State.SelectWebs:
                case State.SelectLists:
                    await LoadListsTaskAsync(false);
                    SelectAll(Lists);
                    break;
                case State.ReadyToRun:
                    // Notifies State before the long update starts so listeners see the run begin.
                    UpdateConfigState();
                    await UpdateListsAsync();
                    break;
                case State.Completed:
                    Updating = false;
                    break;
                case State.Paused:
                    break;
                default:
                    return;
            }

            await RunStateTasksAsync(currentState);
        }

        /// <summary>
        /// Gated entry point for loading sites; force discards current sites, webs and lists first.
        /// </summary>
        internal async Task LoadSitesAsync(bool force)
        {
            try
            {
                await _que.WaitAsync();
                await LoadSitesTaskAsync(force);
            }
            catch (Exception ex)
            {
                await Logging.LogExceptionAsync(ex);
            }
            finally
            {
                Loading = false;
                _que.Release();
            }
        }

        /// <summary>
        /// Existing sites are kept unless forced; a forced reload clears everything downstream. If
        /// any configured site is set to true, only those sites are loaded; otherwise all sites are
        /// loaded except those the config marks false.
        /// </summary>
        private async Task LoadSitesTaskAsync(bool force)
        {
            if (Sites.Any())
            {
                if (!force)
                    return;
                ClearSites();
                ClearWebs();
                ClearLists();
                Completed = false;
            }

            try
            {
                // Text is set before Loading because the Loading setter clears texts only when
                // switched off.
                LoadingText = @"Searching for Site Collections";
                Loading = true;
                if (Config.Sites.Any(s => s.Value))
                    await LoadSpecificSitesAsync();
                else
                    await LoadAllSitesAsync();
            }
            finally
            {
                Loading = false;
            }
        }

        /// <summary>
        /// Fetches all sites once and matches each site marked true in the config by
        /// web-app-relative URL, ignoring case; entries not found are logged and skipped. This is
        /// reached only when Sites is empty or was just cleared, so it does not clear first.
        /// </summary>
        private async Task LoadSpecificSitesAsync()
        {
            var webAppUrl = UrlUtility.GetServerUrl(WebAppUrl);
            if (string.IsNullOrWhiteSpace(webAppUrl)) return;
            var sites = await RestHelper.GetSitesAsync(WebAppUrl);
            foreach (var siteDefinition in Config.Sites.Where(s => s.Value))
            {
                var trimmedUrl = UrlUtility.EnsureWebAppRelativeUrl(webAppUrl, siteDefinition.Key);
                if (string.IsNullOrWhiteSpace(trimmedUrl)) continue;
                LoadingText = $"Checking Site {trimmedUrl}";
                var site = sites.FirstOrDefault(s =>
                    !string.IsNullOrWhiteSpace(s?.Url) && trimmedUrl.Equals(s.Url, StringComparison.OrdinalIgnoreCase));
                if (site == null)
                    await Logging.LogAsync($"Could not find Site with Url:{trimmedUrl}");
                else
                {
                    var newSite = new Site(site.Url, site.Title) { Selected = true };
                    newSite.PropertyChanged += Site_OnPropertyChanged;
                    Sites.Add(newSite);
                }
            }

            OnPropertyChanged(nameof(HasSelectedSites));
        }

        /// <summary>
        /// Adds every site with a usable URL that IgnoreItem does not exclude, each already
        /// selected.
        /// </summary>
        private async Task LoadAllSitesAsync()
        {
            ClearSites();
            var webAppUrl = UrlUtility.GetServerUrl(WebAppUrl);
            if (string.IsNullOrWhiteSpace(webAppUrl)) return;
            var sites = await RestHelper.GetSitesAsync(WebAppUrl);
            foreach (var site in sites)
            {
                if (string.IsNullOrWhiteSpace(site?.Url)) continue;
                if (IgnoreItem(webAppUrl, Config.Sites, site.Url)) continue;
                var newSite = new Site(site.Url, site.Title) { Selected = true };
                newSite.PropertyChanged += Site_OnPropertyChanged;
                Sites.Add(newSite);
            }

            OnPropertyChanged(nameof(HasSelectedSites));
        }

        /// <summary>
        /// A trailing slash is trimmed from the URL and a blank URL is always ignored. Only false
        /// entries exclude: an item is ignored when a false key, made web-app-relative, equals the
        /// URL without case. Example: {"/sites/old": false} ignores a site URL "/sites/old/" if the
        /// key converts to "/sites/old"; true entries never exclude.
        /// </summary>
        private static bool IgnoreItem(string webAppUrl, IDictionary<string, bool> ignoreOrShowDefinitions, string url)
        {
            url = url?.TrimEnd('/');
            if (string.IsNullOrWhiteSpace(url)) return true;
            return ignoreOrShowDefinitions.Any(s =>
            {
                if (s.Value) return false;
                var checkUrl = UrlUtility.EnsureWebAppRelativeUrl(webAppUrl, s.Key);
                return checkUrl != null &&
                       !string.IsNullOrWhiteSpace(checkUrl) &&
                       checkUrl.Equals(url, StringComparison.OrdinalIgnoreCase);
            });
        }

        /// <summary>
        /// Gated entry point for searching lists; the finally clears Loading even if the search set
        /// it already.
        /// </summary>
        internal async Task LoadListsAsync(bool force)
        {
            try
            {
                await _que.WaitAsync();
                Loading = true;
                await LoadListsTaskAsync(force);
            }
            catch (Exception ex)
            {
                await Logging.LogExceptionAsync(ex);
            }
            finally
            {
                Loading = false;
                _que.Release();
            }
        }

        /// <summary>
        /// Existing lists are kept unless forced. The search needs at least one web to search and
        /// one valid view config, and creates a helper so that Stop and Pause act on it while it
        /// runs. Webs are searched one by one until the helper reports stopped; the finally then
        /// drops the helper, which stops it, and clears Loading.
        /// </summary>
        private async Task LoadListsTaskAsync(bool force)
        {
            if (Lists.Any())
            {
                if (!force)
                    return;
                ClearLists();
                Completed = false;
            }

            try
            {
                LoadingText = @"Searching Sites/Webs for matching Lists";
                Loading = true;
                var (webs, recursiveSearch) = GetWebsToSearch();
                // An empty web set returns early; the finally still clears the helper and Loading.
                if (!webs.Any()) return;
                var viewXmlConfigurations = GetViewXmlConfigurations();
                var listTitles = Config.ListTitles;
                if (!viewXmlConfigurations.Any())
                {
                    await Logging.LogAsync("No Valid configurations.");
                    return;
                }

                UpdateViewHelper = new UpdateViewHelper
                {
                    TaskUpdate = UpdateViewHelper_SearchForListUpdate
                };

                foreach (var web in webs)
                {
                    // Shows which web is being searched before its search starts.
                    UpdateViewHelper_SearchForListUpdate(web);
                    if (!await LoadListsForWebAsync(web.WebUrl, listTitles, viewXmlConfigurations, recursiveSearch))
                        break;
                }

                // Found lists are all selected when added, so webs and sites are rebuilt whenever
                // anything was found; with no results, the current webs and sites are left as they
                // are.
                if (Lists.Any(l => l.Selected))
                    ResetWebsAndSitesFromLists();
            }
            finally
            {
                OnPropertyChanged(nameof(HasSelectedLists));
                UpdateViewHelper = null;
                Loading = false;
            }
        }

        /// <summary>
        /// Webs selected in the UI come first and are searched non-recursively. With none, and no
        /// config web set to true, the selected sites are searched recursively. Otherwise each
        /// config web key is appended directly to WebAppUrl, with no separator handling, and used
        /// as both site and web URL with empty titles.
        /// </summary>
        private (IList<SelectableSharePointObject>, bool) GetWebsToSearch()
        {
            var webs = Webs.Where(w => w.Selected).ToList();
            if (webs.Any())
                return (webs, false);
            var explicitWebs = Config.Webs.Where(w => w.Value).Select(w => w.Key).ToList();
            if (!explicitWebs.Any()) //Get the Sites and search each of their root webs
                return (Sites.Where(s => s.Selected).ToList(), true);
            webs = new List<SelectableSharePointObject>();
            foreach (var w in explicitWebs)
            {
                var fullUrl = WebAppUrl + w;
                webs.Add(new Web(fullUrl, string.Empty, fullUrl, string.Empty));
            }

            return (webs, false);
        }

        /// <summary>
        /// Keyed by view title; views whose XML config is not valid are left out, so an empty
        /// result means nothing can be searched or updated.
        /// </summary>
        private IDictionary<string, ViewXmlConfiguration> GetViewXmlConfigurations()
        {
            var viewXmlConfigurations = new Dictionary<string, ViewXmlConfiguration>();
            foreach (var v in Views)
                if (v.XmlConfig.IsValid)
                    viewXmlConfigurations.Add(v.Title, v.XmlConfig);
            return viewXmlConfigurations;
        }

        /// <summary>
        /// Returns false once the helper has stopped so the caller's loop ends; lists found before
        /// the stop are still added.
        /// </summary>
        private async Task<bool> LoadListsForWebAsync(string webUrl, IDictionary<string, bool> listTitles, IDictionary<string, ViewXmlConfiguration> viewXmlConfigurations, bool recursiveSearch)
        {
            var webLists = await UpdateViewHelper.SearchForListsAsync(webUrl, listTitles, viewXmlConfigurations, recursiveSearch);
            await UpdateViewHelper.WaitForPause();
            await AddToListCollectionAsync(webLists);
            //Allow us to end this method, but cancel further processes in the calling loop
            return !UpdateViewHelper.Stopped;
        }

        /// <summary>
        /// Each List is selected, hooked and added through Dispatcher.CurrentDispatcher at
        /// Background priority; items of other types are skipped.
        /// </summary>
        private async Task AddToListCollectionAsync(IEnumerable<SelectableSharePointObject> items)
        {
            foreach (var item in items)
            {
                if (!(item is List list)) continue;

                await Dispatcher.CurrentDispatcher.InvokeAsync(() =>
                {
                    list.Selected = true;
                    list.PropertyChanged += List_OnPropertyChanged;
                    Lists.Add(item);
                }, DispatcherPriority.Background);
            }
        }

        /// <summary>
        /// Falls back to the URL alone when the object has no title.
        /// </summary>
        private void UpdateViewHelper_SearchForListUpdate(SelectableSharePointObject obj)
        {
            SupplementaryLoadingText = string.IsNullOrWhiteSpace(obj.Title)
                ? $"WebUrl:  {obj.ServerRelativeUrl}"
                : $"Web:  {obj.Title} ({obj.ServerRelativeUrl})";
        }

        /// <summary>
        /// completed starts true and is set false only by the two early returns, so an exception
        /// during the update still marks the run completed. The selected lists are snapshotted, all
        /// collections are cleared and only that snapshot is re-added, so unselected lists drop out
        /// before the update runs. The finally drops the helper, which stops it, clears Updating
        /// and then sets Completed.
        /// </summary>
        private async Task UpdateListsAsync()
        {
            var completed = true;
            try
            {
                Updating = true;
                // ReportOnly comes from the field, so the value chosen before the run applies to
                // it.
                UpdateViewHelper = new UpdateViewHelper
                {
                    TaskUpdate = UpdateViewHelper_TaskListUpdate,
                    ReportOnly = _reportOnly
                };
                var viewXmlConfigurations = GetViewXmlConfigurations();
                if (!viewXmlConfigurations.Any())
                {
                    await Logging.LogAsync("No Valid configurations.");
                    completed = false;
                    return;
                }

                var lists = Lists.Where(s => s.Selected).ToList();
                if (!lists.Any())
                {
                    completed = false;
                    return;
                }
                // The snapshot must be taken before this line, which empties Lists and removes
                // each item's handler; AddToListCollectionAsync hooks them again.
                ClearAllCollections();
                await AddToListCollectionAsync(lists);
                ResetWebsAndSitesFromLists();
                await UpdateViewHelper.UpdateListsAsync(lists, viewXmlConfigurations);
            }
            catch (Exception ex)
            {
                await Logging.LogExceptionAsync(ex);
            }
            finally
            {
                UpdateViewHelper = null;
                Updating = false;
                Completed = completed;
            }
        }

        /// <summary>
        /// Same text as the search progress, but written to LoadingText.
        /// </summary>
        private void UpdateViewHelper_TaskListUpdate(SelectableSharePointObject obj)
        {
            LoadingText = string.IsNullOrWhiteSpace(obj.Title)
                ? $"WebUrl:  {obj.ServerRelativeUrl}"
                : $"Web:  {obj.Title} ({obj.ServerRelativeUrl})";
        }

        /// <summary>
        /// A null collection is ignored.
        /// </summary>
        private static void SelectAll(IList<SelectableSharePointObject> collection)
        {
            if (collection == null) return;
            foreach (var item in collection) item.Selected = true;
        }

        /// <summary>
        /// Does nothing unless a load or update is running with a live, unstopped helper.
        /// </summary>
        internal void Stop()
        {
            if (!CanBreak) return;
            UpdateViewHelper?.Stop();
        }

        /// <summary>
        /// Keeps Config.Views in step when a view switches XML config, then refreshes the readiness
        /// properties that depend on the views.
        /// </summary>
        private void View_OnPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (sender is View view && e.PropertyName.Equals(nameof(View.ViewXmlConfigName)))
                Config.Views[view.Title] = view.ViewXmlConfigName;
            OnPropertyChanged(nameof(HasValidViews));
            OnPropertyChanged(nameof(CanRun));
        }

        /// <summary>
        /// Any list property change refreshes HasSelectedLists; only a Selected change rebuilds
        /// webs and sites from the selected lists.
        /// </summary>
        private void List_OnPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            OnPropertyChanged(nameof(HasSelectedLists));
            if (!e.PropertyName.Equals(nameof(List.Selected))) return;
            ResetWebsAndSitesFromLists();
        }

        /// <summary>
        /// Lists were found under the earlier web selection, so any web change discards them.
        /// </summary>
        private void Web_OnPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            OnPropertyChanged(nameof(HasSelectedWebs));
            if (!Lists.Any()) return;
            ClearLists();
            OnPropertyChanged(nameof(HasSelectedLists));
        }

        /// <summary>
        /// Any site change discards the webs and lists derived from the earlier site selection.
        /// </summary>
        private void Site_OnPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            OnPropertyChanged(nameof(HasSelectedSites));
            if (!Webs.Any() && !Lists.Any()) return;
            ClearWebs();
            ClearLists();
            OnPropertyChanged(nameof(HasSelectedLists));
            OnPropertyChanged(nameof(HasSelectedWebs));
        }
    }
}
