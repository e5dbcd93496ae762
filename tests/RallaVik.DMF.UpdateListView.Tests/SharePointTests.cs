/*
 * Runs the SharePoint jobs of Main and UpdateViewHelper against a local SharePointServer, built in
 * the constructor from sample-data.json on a freshly found port and disposed after each test.
 * OpenFromUrlAsync and LoadSitesAsync fill Main's sites, webs and lists; SearchForListsAsync walks
 * webs and filters lists by title rules and view XML; UpdateListsAsync then changes or reports the
 * matching views. Results are checked both on the returned objects and by reading each view query
 * back from the server over its REST API, so a change that only shows in memory would fail.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using RallaVik.DMF.UpdateListView.DataModels.Config;
using RallaVik.DMF.UpdateListView.Utilities;
using RallaVik.DMF.UpdateListView.ViewModels;
using Xunit;

namespace RallaVik.DMF.UpdateListView.Tests
{
    /// <summary>
    /// The jobs that reach SharePoint, each against a fresh stand-in server on a free loopback
    /// port, through the program's own InteropHelper and the sign-in stand-in.
    /// </summary>
    public sealed class SharePointTests : IDisposable
    {
        /// <summary>
        /// The two queries the asserts find on the sample views; replacing FileLeafRef with
        /// Modified is the change most tests make.
        /// </summary>
        private const string FileLeafRef = "<OrderBy><FieldRef Name=\"FileLeafRef\" /></OrderBy>";
        private const string Modified = "<OrderBy><FieldRef Name=\"Modified\" Ascending=\"FALSE\" /></OrderBy>";

        private readonly SharePointServer.SharePointServer _server;
        private readonly string _url;

        public SharePointTests()
        {
            // Each test instance gets its own server and port, so updates made by one test never
            // reach another.
            var port = FreePort();
            // The sample data is read from the test output folder, so the file must be copied
            // there with the build.
            var data = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "sample-data.json"));
            _server = new SharePointServer.SharePointServer(data, port);
            _server.Start();
            _url = _server.Url;
        }

        public void Dispose()
        {
            _server.Dispose();
        }

        private static int FreePort()
        {
            // Binding to port 0 lets the system pick a free port, which is read back before the
            // listener is released.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// Gives a URL on a port with no listener, so connections to it are refused at once rather
        /// than waiting.
        /// </summary>
        internal static string UnusedLoopbackUrl() => $"http://127.0.0.1:{FreePort()}";

        /// <summary>
        /// Builds the configuration for the All Documents view; null existing XML gives set mode,
        /// because ReplaceXml is true only when existing XML is given.
        /// </summary>
        private static IDictionary<string, ViewXmlConfiguration> Replace(string existingXml, string newXml) =>
            new Dictionary<string, ViewXmlConfiguration>
            {
                ["All Documents"] = new ViewXmlConfiguration { ExistingXml = existingXml, NewXml = newXml, ReplaceXml = existingXml != null }
            };

        /// <summary>
        /// Turns title and flag pairs into title rules; no pairs gives an empty dictionary, meaning
        /// no title rules.
        /// </summary>
        private static IDictionary<string, bool> Titles(params (string, bool)[] titles) =>
            titles.ToDictionary(t => t.Item1, t => t.Item2);

        private async Task<IList<SelectableSharePointObject>> SearchAsync(string webPath, IDictionary<string, bool> listTitles,
            IDictionary<string, ViewXmlConfiguration> configurations, bool recursive)
        {
            // A new helper per call, so nothing carries over between searches.
            return await new UpdateViewHelper().SearchForListsAsync(_url + webPath, listTitles, configurations, recursive);
        }

        /// <summary>
        /// The view's query as the server holds it now.
        /// </summary>
        private async Task<string> ServerViewQueryAsync(string webPath, string listPath, string viewTitle)
        {
            using (var client = new HttpClient())
            {
                client.DefaultRequestHeaders.Add("Accept", "application/json;odata=verbose");
                // The list path goes in single quotes as the escaped @v alias, and the verbose
                // OData header makes the reply nest views under d.Views.results.
                var text = await client.GetStringAsync($"{_url}{webPath}/_api/web/GetList(@v)?@v={Uri.EscapeDataString("'" + listPath + "'")}");
                return (string)JObject.Parse(text)["d"]["Views"]["results"].First(v => (string)v["Title"] == viewTitle)["ViewQuery"];
            }
        }

        [Fact]
        public async Task OpenFromUrl_SelectsSiteWebOrList()
        {
            var main = new Main();
            // The third argument asks for an automatic run, which stays on because the URL
            // resolves to a site.
            await main.OpenFromUrlAsync(_url + "/sites/hr/", false, true);
            Assert.True(main.AutoRun);
            Assert.Equal(_url, main.WebAppUrl);
            // A site collection URL gives one selected Site and no webs.
            var site = Assert.IsType<Site>(Assert.Single(main.Sites));
            Assert.Equal(("HR", _url + "/sites/hr", true), (site.Title, site.FullUrl, site.Selected));
            Assert.Empty(main.Webs);

            await main.OpenFromUrlAsync(_url + "/sites/hr/team/payroll", false, false);
            var web = Assert.IsType<Web>(Assert.Single(main.Webs));
            // A sub-web has its own title, not its site collection's.
            Assert.Equal(("Payroll", _url + "/sites/hr/team/payroll", "HR"), (web.Title, web.FullUrl, web.SiteTitle));
            // The web's site collection is added as well.
            Assert.Equal(_url + "/sites/hr", Assert.Single(main.Sites).FullUrl);
            Assert.Empty(main.Lists);

            await main.OpenFromUrlAsync(_url + "/sites/hr/team/Shared Documents", false, false);
            // A list URL fills all three levels: the list, its web and its site.
            var list = Assert.IsType<List>(Assert.Single(main.Lists));
            Assert.Equal(("Documents", "/sites/hr/team/Shared Documents", "Team"), (list.Title, list.ServerRelativeUrl, list.WebTitle));
            Assert.Equal(_url + "/sites/hr/team", Assert.Single(main.Webs).FullUrl);
            Assert.Equal("HR", Assert.Single(main.Sites).Title);

            // A URL that resolves to nothing starts no run, whatever the flag.
            await main.OpenFromUrlAsync(_url + "/sites/hr/NoSuchList", false, true);
            Assert.False(main.AutoRun);
            Assert.Empty(main.Sites);
            Assert.Empty(main.Webs);
            Assert.Empty(main.Lists);
            // An unknown site also leaves the sites empty.
            await main.OpenFromUrlAsync(_url + "/sites/unknown", false, false);
            Assert.Empty(main.Sites);

            // Starting at the web app root only takes the server part.
            await main.OpenFromUrlAsync(_url + "/sites/hr", true, false);
            // With the second argument true the URL is cut to its server part and no site is
            // loaded.
            Assert.Equal(_url, main.WebAppUrl);
            Assert.Empty(main.Sites);
        }

        [Fact]
        public async Task LoadSites_HonoursExclusionsAndInclusions()
        {
            var main = new Main();
            // False excludes /sites/finance; with no includes, every other site the search finds
            // is loaded.
            main.SetConfig(new AppConfiguration { WebAppUrl = _url, Sites = Titles(("/sites/finance", false)) });
            await main.LoadSitesAsync(true);
            // Sorted by title, every site the search finds but the excluded one.
            Assert.Equal(new[] { "Archive", "HR" }, main.Sites.Select(s => s.Title));
            Assert.True(main.Sites.All(s => s.Selected));

            // With includes, only those sites load, in the settings' order, a trailing slash
            // ignored; an include matching no site is dropped.
            main.SetConfig(new AppConfiguration { WebAppUrl = _url, Sites = Titles(("/sites/hr/", true), ("/sites/finance", true), ("/sites/none", true)) });
            await main.LoadSitesAsync(true);
            Assert.Equal(new[] { "HR", "Finance" }, main.Sites.Select(s => s.Title));

            // A full URL among the settings' sites names the same site.
            main.SetConfig(new AppConfiguration { WebAppUrl = _url, Sites = Titles((_url + "/sites/archive", true)) });
            await main.LoadSitesAsync(true);
            Assert.Equal("Archive", Assert.Single(main.Sites).Title);
            // An excluding full URL with a trailing slash matches too, leaving the other two
            // sorted by title.
            main.SetConfig(new AppConfiguration { WebAppUrl = _url, Sites = Titles((_url + "/sites/archive/", false)) });
            await main.LoadSitesAsync(true);
            Assert.Equal(new[] { "Finance", "HR" }, main.Sites.Select(s => s.Title));
        }

        [Fact]
        public async Task LoadSites_PagesThroughTheSearch()
        {
            // Four-digit padding makes title order equal number order, so the assert checks order
            // as well as count.
            var sites = string.Join(",", Enumerable.Range(1, 1001).Select(i => $"{{\"url\":\"/sites/s{i:D4}\",\"title\":\"S{i:D4}\"}}"));
            using (var server = new SharePointServer.SharePointServer($"{{\"sites\":[{sites}]}}", FreePort()))
            {
                server.Start();
                var main = new Main();
                main.SetConfig(new AppConfiguration { WebAppUrl = server.Url });
                await main.LoadSitesAsync(false);
                // All 1001 titles must come back in order, none lost or repeated between pages.
                Assert.Equal(Enumerable.Range(1, 1001).Select(i => $"S{i:D4}"), main.Sites.Select(s => s.Title));
            }
        }

        [Fact]
        public async Task SearchForLists_WalksWebsAndAppliesRules()
        {
            var configurations = Replace(FileLeafRef, Modified);
            // With no title rules and recursion on, every list under /sites/hr that has an All
            // Documents view is considered.
            var all = await SearchAsync("/sites/hr", Titles(), configurations, true);
            // Policies has no configured view, so it is left out; Payslips matches neither XML
            // and is kept, parents before children.
            Assert.Equal(new[]
            {
                "/sites/hr/Shared Documents", "/sites/hr/team/Shared Documents",
                "/sites/hr/team/payroll/Shared Documents", "/sites/hr/team/payroll/Payslips"
            }, all.Select(l => l.ServerRelativeUrl));
            // Payslips sits in a sub-web, so its site and web fields differ.
            var payslips = (List)all.Last();
            Assert.Equal((_url + "/sites/hr", "HR", _url + "/sites/hr/team/payroll", "Payroll", "Payslips"),
                (payslips.SiteUrl, payslips.SiteTitle, payslips.WebUrl, payslips.WebTitle, payslips.Title));

            // Without recursion only the start web's own lists come back.
            var own = await SearchAsync("/sites/hr/team", Titles(), configurations, false);
            Assert.Equal("/sites/hr/team/Shared Documents", Assert.Single(own).ServerRelativeUrl);

            // An include limits results to those titles; Policies is still dropped for lacking the
            // configured view.
            var included = await SearchAsync("/sites/hr", Titles(("Payslips", true), ("Policies", true)), configurations, true);
            Assert.Equal("Payslips", Assert.Single(included).Title);
            // Excluding Documents removes every list of that title across all webs, leaving
            // Payslips.
            var excluded = await SearchAsync("/sites/hr", Titles(("Documents", false)), configurations, true);
            Assert.Equal("Payslips", Assert.Single(excluded).Title);

            // Archive's view already holds the new XML and not the old one.
            Assert.Empty(await SearchAsync("/sites/archive", Titles(), configurations, true));
            // "Set to" takes any view of the configured title.
            Assert.Single(await SearchAsync("/sites/archive", Titles(), Replace(null, FileLeafRef), true));
            // An unknown web gives an empty result rather than an exception.
            Assert.Empty(await SearchAsync("/sites/unknown", Titles(), configurations, true));
        }

        [Fact]
        public async Task UpdateLists_ReplacesMatchingViewsAndReportsTheRest()
        {
            var configurations = Replace(FileLeafRef, Modified);
            // The search starts at team, so it gets the team and payroll lists but not those of
            // /sites/hr itself.
            var lists = await SearchAsync("/sites/hr/team", Titles(), configurations, true);
            // ReportOnly false makes the update write to the server.
            await new UpdateViewHelper { ReportOnly = false }.UpdateListsAsync(lists, configurations);

            var documents = (List)lists[0];
            // The changed view is named and no error is recorded, so UpdateSuccess is true.
            Assert.Equal(new[] { "All Documents" }, documents.UpdatedViews);
            Assert.Empty(documents.UpdateErrors);
            Assert.True(documents.UpdateSuccess);
            Assert.Equal(Modified, await ServerViewQueryAsync("/sites/hr/team", "/sites/hr/team/Shared Documents", "All Documents"));
            // The matching list in the sub-web was updated in the same run.
            Assert.Equal(Modified, await ServerViewQueryAsync("/sites/hr/team/payroll", "/sites/hr/team/payroll/Shared Documents", "All Documents"));

            var payslips = (List)lists.Single(l => l.Title == "Payslips");
            Assert.Empty(payslips.UpdatedViews);
            // A view whose query lacks the existing XML gets an error saying it did not match and
            // is left unchanged on the server.
            Assert.Contains("did not match", Assert.Single(payslips.UpdateErrors));
            Assert.True(payslips.UpdateHasErrors);
            Assert.Equal("<OrderBy><FieldRef Name=\"Created\" /></OrderBy>",
                await ServerViewQueryAsync("/sites/hr/team/payroll", "/sites/hr/team/payroll/Payslips", "All Documents"));

            // A second run finds the views already updated: no change and no error.
            await new UpdateViewHelper().UpdateListsAsync(lists.Take(1).ToList(), configurations);
            // The results show only the latest run, not the changes from the first.
            Assert.Empty(documents.UpdatedViews);
            Assert.Empty(documents.UpdateErrors);
        }

        [Fact]
        public async Task UpdateLists_SetToReportOnlyAndStop()
        {
            const string byId = "<OrderBy><FieldRef Name=\"ID\" /></OrderBy>";
            var setTo = Replace(null, byId);
            // Set mode with only Documents included and no recursion finds the one list in
            // /sites/hr.
            var lists = await SearchAsync("/sites/hr", Titles(("Documents", true)), setTo, false);
            var documents = (List)Assert.Single(lists);

            var stopped = new UpdateViewHelper();
            // Stopping before the run means no view is touched and the server query stays
            // FileLeafRef.
            stopped.Stop();
            await stopped.UpdateListsAsync(lists, setTo);
            Assert.Empty(documents.UpdatedViews);
            Assert.Equal(FileLeafRef, await ServerViewQueryAsync("/sites/hr", "/sites/hr/Shared Documents", "All Documents"));

            // Report-only lists the view it would change without writing, so the server keeps the
            // old query.
            await new UpdateViewHelper { ReportOnly = true }.UpdateListsAsync(lists, setTo);
            Assert.Equal(new[] { "All Documents" }, documents.UpdatedViews);
            Assert.Equal(FileLeafRef, await ServerViewQueryAsync("/sites/hr", "/sites/hr/Shared Documents", "All Documents"));

            // A default helper writes to the server; set mode replaces the whole query whatever it
            // held before.
            await new UpdateViewHelper().UpdateListsAsync(lists, setTo);
            Assert.Equal(new[] { "All Documents" }, documents.UpdatedViews);
            Assert.Equal(byId, await ServerViewQueryAsync("/sites/hr", "/sites/hr/Shared Documents", "All Documents"));
            // Views without a configuration are left as they were.
            Assert.Equal(Modified, await ServerViewQueryAsync("/sites/hr", "/sites/hr/Shared Documents", "Recent"));
        }
    }
}
