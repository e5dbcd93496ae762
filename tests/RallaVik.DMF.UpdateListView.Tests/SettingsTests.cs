/*
 * Drives the Main view model through its file-based jobs with no server: opening and importing
 * JSON settings, adding and removing views and switching their XML mode, importing and exporting a
 * CSV of lists, and saving settings to open again. Each test instance gets its own temporary
 * folder, made in the constructor and deleted with everything in it by Dispose, and writes its
 * input files there through WriteFile. Saved settings are read back through Serializer into
 * AppConfiguration, so the tests check exactly what was written, not only what Main shows.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using RallaVik.DMF.UpdateListView.DataModels.Config;
using RallaVik.DMF.UpdateListView.Utilities;
using RallaVik.DMF.UpdateListView.ViewModels;
using Xunit;

namespace RallaVik.DMF.UpdateListView.Tests
{
    /// <summary>
    /// The jobs that need no server: settings files, views and their XML, CSV import and export.
    /// </summary>
    public sealed class SettingsTests : IDisposable
    {
        /// <summary>
        /// Must equal the WebAppUrl inside SortConfig, since tests compare Main's web app against
        /// it after opening that text.
        /// </summary>
        private const string WebAppUrl = "https://contoso.example";
        /// <summary>
        /// One view titled All Documents points at the configuration named Sort, which swaps a
        /// FileLeafRef field for Modified in replace mode. Other tests build their files from this
        /// text by string replacement, so the exact spelling of these fragments matters.
        /// </summary>
        private const string SortConfig = @"{
  ""WebAppUrl"": ""https://contoso.example"",
  ""Views"": { ""All Documents"": ""Sort"" },
  ""ViewXmlConfigurations"": {
    ""Sort"": { ""ExistingXml"": ""<FieldRef Name=\""FileLeafRef\"" />"", ""NewXml"": ""<FieldRef Name=\""Modified\"" />"", ""ReplaceXml"": true }
  }
}";

        /// <summary>
        /// A new GUID per test instance keeps each test's files apart from every other run.
        /// </summary>
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "ulv-tests-" + Guid.NewGuid().ToString("N"));

        public SettingsTests()
        {
            Directory.CreateDirectory(_folder);
        }

        public void Dispose()
        {
            Directory.Delete(_folder, true);
        }

        /// <summary>
        /// Returns the full path so it can be passed straight to Main's file methods.
        /// </summary>
        private string WriteFile(string name, string text)
        {
            var path = Path.Combine(_folder, name);
            File.WriteAllText(path, text);
            return path;
        }

        /// <summary>
        /// Fails the test when the saved file does not deserialize, so callers always get a
        /// configuration to inspect.
        /// </summary>
        private static async Task<AppConfiguration> ReadConfigAsync(string path)
        {
            var (success, config) = await Serializer.DeserializeJsonAsync<AppConfiguration>(File.ReadAllText(path));
            Assert.True(success);
            return config;
        }

        [Fact]
        public async Task OpenConfigFile_AppliesWebAppViewsAndState()
        {
            var main = new Main();
            await main.OpenConfigFileAsync(WriteFile("config.json", SortConfig), false);

            Assert.Equal(WebAppUrl, main.WebAppUrl);
            var view = Assert.Single(main.Views);
            Assert.Equal("All Documents", view.Title);
            Assert.Equal("Sort", view.ViewXmlConfigName);
            Assert.True(view.IsValid);
            Assert.True(view.UseReplaceXml);
            // With a web app and a valid view loaded, the state moves on to choosing sites.
            Assert.Equal(State.SelectSites, main.State);

            // An entry with only NewXml is "set to", though its replace flag keeps its default.
            await main.OpenConfigFileAsync(WriteFile("set.json", SortConfig.Replace(@"""ExistingXml"": ""<FieldRef Name=\""FileLeafRef\"" />"", ", string.Empty)
                .Replace(@", ""ReplaceXml"": true", string.Empty)), false);
            // Opening a second file replaces the views rather than adding to them, so there is
            // still one view.
            view = Assert.Single(main.Views);
            Assert.Null(view.ExistingXml);
            Assert.True(view.UseSetXml);
            Assert.True(view.IsValid);
            Assert.True(main.HasValidViews);
        }

        [Fact]
        public async Task OpenConfigFile_BadJsonKeepsCurrentSettings()
        {
            var main = new Main();
            await main.OpenConfigFileAsync(WriteFile("config.json", SortConfig), false);
            // The unparseable file is ignored: the web app and the view from the first file stay
            // in place.
            await main.OpenConfigFileAsync(WriteFile("bad.json", "{ not json"), false);

            Assert.Equal(WebAppUrl, main.WebAppUrl);
            Assert.Single(main.Views);
        }

        [Fact]
        public async Task ImportViewConfig_ReplacesOnlyViews()
        {
            var main = new Main();
            await main.OpenConfigFileAsync(WriteFile("config.json", SortConfig), false);
            // This file differs in web app, view title and configuration name, so each assert can
            // tell which file a value came from.
            var other = SortConfig.Replace("https://contoso.example", "https://other.example")
                .Replace("All Documents", "All Items").Replace("\"Sort\"", "\"ByTitle\"");

            // A file with no views leaves the current views alone rather than clearing them.
            await main.ImportViewConfig(WriteFile("empty.json", "{ \"WebAppUrl\": \"https://other.example\" }"));
            Assert.Equal("All Documents", Assert.Single(main.Views).Title);

            await main.ImportViewConfig(WriteFile("other.json", other));
            // Importing views takes only the views; the web app stays the one opened first.
            Assert.Equal(WebAppUrl, main.WebAppUrl);
            var view = Assert.Single(main.Views);
            Assert.Equal("All Items", view.Title);
            Assert.Equal("ByTitle", view.ViewXmlConfigName);
            Assert.True(main.HasValidViews);
        }

        [Fact]
        public void AddAndRemoveView_SwitchesXmlMode()
        {
            var main = new Main { WebAppUrl = WebAppUrl };
            var view = main.AddNewView("All Items");
            // Titles compare regardless of case, so a duplicate gives null, as does a blank title.
            Assert.Null(main.AddNewView("all items"));
            Assert.Null(main.AddNewView(" "));
            // A new view has no XML yet, so it is invalid and Main has no valid views.
            Assert.False(view.IsValid);
            Assert.False(main.HasValidViews);

            view.ExistingXml = "<FieldRef Name=\"Title\" />";
            view.NewXml = "<FieldRef Name=\"ID\" />";
            // Setting both ExistingXml and NewXml turns replace mode on by itself.
            Assert.True(view.UseReplaceXml);
            Assert.True(view.IsValid);
            Assert.True(main.HasValidViews);

            // Turning replace off falls back to set mode, which needs only NewXml, so the view
            // stays valid.
            view.UseReplaceXml = false;
            Assert.True(view.UseSetXml);
            Assert.True(view.IsValid);

            // Malformed NewXml makes the view invalid; the well-formed value is put back straight
            // after for the checks below.
            view.NewXml = "<FieldRef Name=";
            Assert.False(view.IsValid);
            view.NewXml = "<FieldRef Name=\"ID\" />";

            // Clearing the existing XML turns "replace with" off for good.
            view.UseReplaceXml = true;
            view.ExistingXml = string.Empty;
            Assert.False(view.UseReplaceXml);
            Assert.True(view.UseSetXml);

            // The new view takes the same configuration name as the existing one.
            var second = main.AddNewView("By Author");
            Assert.Equal(view.ViewXmlConfigName, second.ViewXmlConfigName);
            // After All Items is removed, By Author still counts as valid through that shared
            // configuration.
            main.RemoveView("All Items");
            Assert.Equal("By Author", Assert.Single(main.Views).Title);
            Assert.True(main.HasValidViews);
            // With no views left, Main reports no valid views.
            main.RemoveView("By Author");
            Assert.Empty(main.Views);
            Assert.False(main.HasValidViews);
        }

        [Fact]
        public async Task CsvImportAndExport_RoundTrip()
        {
            var main = new Main { WebAppUrl = WebAppUrl };
            // Rows: two selected lists in different webs of one site, an unselected list, a row
            // whose URLs do not start with a slash, and a row with too few columns; the asserts
            // show the last two are dropped.
            var csv = string.Join(Environment.NewLine,
                List.ExportCsvHeaders(),
                "HR,/sites/hr,Team,/sites/hr/team,Documents,/sites/hr/team/Shared Documents,1",
                "HR,/sites/hr,HR,/sites/hr,Policies,/sites/hr/Lists/Policies,1",
                "Finance,/sites/finance,Finance,/sites/finance,Invoices,/sites/finance/Invoices,0",
                "no slash here,a,b,c,d,e,1",
                "Short,/sites/x,1");
            await main.ImportCsvAsync(WriteFile("lists.csv", csv), false);

            // Well-formed rows are imported in file order, the last column giving the selected
            // flag.
            Assert.Equal(new[] { "Documents", "Policies", "Invoices" }, main.Lists.Select(l => l.Title));
            Assert.Equal(new[] { true, true, false }, main.Lists.Select(l => l.Selected));
            var documents = (List)main.Lists[0];
            // Server-relative URLs from the CSV are joined to the web app URL to give full list
            // and web URLs.
            Assert.Equal(WebAppUrl + "/sites/hr/team/Shared Documents", documents.FullUrl);
            Assert.Equal(WebAppUrl + "/sites/hr/team", documents.WebUrl);
            // Webs and sites come from the selected lists only.
            Assert.Equal(new[] { "/sites/hr/team", "/sites/hr" }, main.Webs.Select(w => w.ServerRelativeUrl));
            // Both selected lists sit under /sites/hr, so that site appears once.
            Assert.Equal(new[] { "/sites/hr" }, main.Sites.Select(s => s.ServerRelativeUrl));

            var exported = Path.Combine(_folder, "export.csv");
            // The export writes the header plus one line per list, four lines here.
            main.ExportCsv(exported);
            var lines = File.ReadAllLines(exported);
            Assert.Equal(4, lines.Length);
            Assert.Equal(List.ExportCsvHeaders(), lines[0]);
            // Each row repeats the imported columns and the selected flag, then further columns,
            // the first three of which are 0 here.
            Assert.StartsWith("HR,/sites/hr,Team,/sites/hr/team,Documents,/sites/hr/team/Shared Documents,1,0,0,0,", lines[1]);

            var again = new Main { WebAppUrl = WebAppUrl };
            // Importing the export again must give the same lists and selections, so the added
            // columns do not disturb import.
            await again.ImportCsvAsync(exported, false);
            Assert.Equal(main.Lists.Select(l => l.FullUrl), again.Lists.Select(l => l.FullUrl));
            Assert.Equal(main.Lists.Select(l => l.Selected), again.Lists.Select(l => l.Selected));
        }

        [Fact]
        public async Task SavedSettings_OpenAgainWithWebAppViewsSitesAndLists()
        {
            // A loopback port that nothing listens on: opening the file searches the saved webs
            // for lists, and that search must fail fast and find nothing.
            var webAppUrl = SharePointTests.UnusedLoopbackUrl();
            var main = new Main();
            // The settings give sites and list titles with true to include and false to exclude.
            main.SetConfig(new AppConfiguration
            {
                WebAppUrl = webAppUrl,
                Sites = { ["/sites/finance"] = false, ["/sites/old"] = true },
                ListTitles = { ["Drafts"] = false, ["Old"] = true }
            });
            // Both XML fragments are set, so the saved view will be in replace mode.
            var view = main.AddNewView("All Documents");
            view.ExistingXml = "<FieldRef Name=\"FileLeafRef\" />";
            view.NewXml = "<FieldRef Name=\"Modified\" />";
            // The one selected list supplies the site, web and list title that the save records.
            await main.ImportCsvAsync(WriteFile("lists.csv",
                "HR,/sites/hr,Team,/sites/hr/team,Documents,/sites/hr/team/Shared Documents,1"), false);
            var saved = Path.Combine(_folder, "saved.json");
            main.ExportConfig(saved);

            var config = await ReadConfigAsync(saved);
            Assert.Equal(webAppUrl, config.WebAppUrl);
            // Choices replace the earlier includes; exclusions stay.
            Assert.Equal(new[] { ("/sites/finance", false), ("/sites/hr", true) }, config.Sites.Select(s => (s.Key, s.Value)));
            // The selected list's web is saved as an included web.
            Assert.Equal(new[] { ("/sites/hr/team", true) }, config.Webs.Select(w => (w.Key, w.Value)));
            // Drafts stays excluded and keeps its place; the include Old gives way to Documents,
            // the selected list's title.
            Assert.Equal(new[] { ("Drafts", false), ("Documents", true) }, config.ListTitles.Select(l => (l.Key, l.Value)));

            var reopened = new Main();
            await reopened.OpenConfigFileAsync(saved, false);
            Assert.Equal(webAppUrl, reopened.WebAppUrl);
            var reopenedView = Assert.Single(reopened.Views);
            Assert.Equal("All Documents", reopenedView.Title);
            Assert.Equal(view.ExistingXml, reopenedView.ExistingXml);
            Assert.Equal(view.NewXml, reopenedView.NewXml);
            // Replace mode is rebuilt on opening, since both fragments were saved.
            Assert.True(reopenedView.UseReplaceXml);
            // The saved webs count as the site choice, so lists are next.
            Assert.Equal(State.SelectLists, reopened.State);
        }

        [Fact]
        public async Task RemovedView_IsNotInSavedFile()
        {
            var main = new Main { WebAppUrl = WebAppUrl };
            // Only the first view gets XML before it is removed.
            var first = main.AddNewView("All Documents");
            first.NewXml = "<FieldRef Name=\"Modified\" />";
            main.AddNewView("All Items");
            main.RemoveView("All Documents");
            var saved = Path.Combine(_folder, "saved.json");
            main.ExportConfig(saved);

            var config = await ReadConfigAsync(saved);
            // Only the remaining view's title is saved; the removed view leaves no key behind.
            Assert.Equal(new[] { "All Items" }, config.Views.Keys);
            var reopened = new Main();
            await reopened.OpenConfigFileAsync(saved, false);
            Assert.Equal("All Items", Assert.Single(reopened.Views).Title);
        }
    }
}
