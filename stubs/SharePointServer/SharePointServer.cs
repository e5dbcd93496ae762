// Stand-in SharePoint server (see README): an HttpListener on 127.0.0.1 that answers, from the
// data file held in memory, the REST endpoints that RestHelper and the client library replacement
// send, in the verbose JSON form {"d": ...}. A view change is kept for the life of the process.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SharePointServer
{
    public sealed class SharePointServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly List<WebData> _sites;
        private readonly List<WebData> _webs = new List<WebData>();

        public SharePointServer(string dataJson, int port)
        {
            _sites = JsonConvert.DeserializeObject<DataFile>(dataJson).Sites;
            foreach (var site in _sites) AddWeb(site, site);
            Url = $"http://127.0.0.1:{port}";
            _listener.Prefixes.Add(Url + "/");
        }

        public string Url { get; }

        public void Start()
        {
            _listener.Start();
            Task.Run(ListenAsync);
        }

        public void Dispose()
        {
            _listener.Close();
        }

        /// <summary>
        /// Gives every web its site collection, and every list and view its id.
        /// </summary>
        private void AddWeb(WebData web, WebData site)
        {
            web.Site = site;
            _webs.Add(web);
            foreach (var list in web.Lists)
            {
                // The ids are new GUIDs at each start of the process, so a list or view id, and a
                // site's SiteId in search rows, differs between runs, whereas a real server keeps
                // them.
                list.Id = Guid.NewGuid();
                foreach (var view in list.Views) view.Id = Guid.NewGuid();
            }
            foreach (var child in web.Webs) AddWeb(child, site);
        }

        private async Task ListenAsync()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await _listener.GetContextAsync();
                }
                catch (Exception) when (!_listener.IsListening)
                {
                    return;
                }
                catch (HttpListenerException)
                {
                    return;
                }

                try
                {
                    var (status, body) = Handle(context.Request);
                    Write(context.Response, status, body);
                }
                catch (ObjectDisposedException)
                {
                    // The listener has answered this request itself, as with a POST with no length.
                }
                catch (Exception ex)
                {
                    Write(context.Response, 500, Error(ex.Message));
                }
            }
        }

        private static void Write(HttpListenerResponse response, int status, JToken body)
        {
            response.StatusCode = status;
            if (body != null)
            {
                var bytes = Encoding.UTF8.GetBytes(body.ToString(Formatting.None));
                response.ContentType = "application/json;odata=verbose;charset=utf-8";
                response.ContentLength64 = bytes.Length;
                response.OutputStream.Write(bytes, 0, bytes.Length);
            }
            response.Close();
        }

        private static JObject Error(string message) => new JObject { ["error"] = new JObject { ["message"] = new JObject { ["value"] = message } } };

        private static JObject Answer(JToken d) => new JObject { ["d"] = d };

        private (int, JToken) Handle(HttpListenerRequest request)
        {
            var host = $"{request.Url.Scheme}://{request.Url.Authority}";
            var path = Uri.UnescapeDataString(request.Url.AbsolutePath);
            var apiIndex = path.IndexOf("/_api/", StringComparison.OrdinalIgnoreCase);
            if (apiIndex < 0) return (404, Error($"No endpoint at {path}"));
            var api = path.Substring(apiIndex + "/_api/".Length).TrimEnd('/').ToLowerInvariant();
            var isPost = request.HttpMethod == "POST";

            // The query text and every other search parameter except startRow and rowlimit are
            // ignored. The rows are all the site collections in data-file order, whereas a real
            // search filters them by the query.
            if (api == "search/query" && !isPost) return (200, Answer(Search(request, host)));

            var web = FindWeb(path.Substring(0, apiIndex));
            if (web == null) return (404, Error($"No web holds {path}"));

            switch (api)
            {
                // The answer carries only the two URLs, without the FormDigestValue that a real
                // server's contextinfo returns.
                case "contextinfo" when isPost:
                    return (200, Answer(new JObject
                    {
                        ["GetContextWebInformation"] = new JObject
                        {
                            ["SiteFullUrl"] = host + web.Site.Url,
                            ["WebFullUrl"] = host + web.Url
                        }
                    }));
                case "site" when !isPost:
                    return (200, Answer(new JObject { ["Url"] = host + web.Site.Url, ["ServerRelativeUrl"] = web.Site.Url }));
                case "site/rootweb" when !isPost:
                    return (200, Answer(WebJson(web.Site, host)));
                case "web" when !isPost:
                    return (200, Answer(WebJson(web, host)));
                // OData options such as $filter, $select and $expand are not read here, so every
                // list of the web comes back.
                case "web/lists" when !isPost:
                    return (200, Answer(Results(web.Lists.Select(l => ListJson(l, web, host)))));
                case "web/webs" when !isPost:
                    return (200, Answer(Results(web.Webs.Select(w => WebJson(w, host)))));
            }

            if (!api.StartsWith("web/getlist(@v)")) return (404, Error($"No endpoint at {path}"));
            var listUrl = (request.QueryString["@v"] ?? string.Empty).Trim();
            if (listUrl.Length >= 2 && listUrl.StartsWith("'") && listUrl.EndsWith("'"))
                listUrl = listUrl.Substring(1, listUrl.Length - 2).Replace("''", "'");
            var list = web.Lists.FirstOrDefault(l => l.Url.TrimEnd('/').Equals(listUrl.TrimEnd('/'), StringComparison.OrdinalIgnoreCase));
            if (list == null) return (404, Error($"List '{listUrl}' does not exist at site with URL '{host}{web.Url}'."));
            if (api == "web/getlist(@v)" && !isPost) return (200, Answer(ListJson(list, web, host)));

            var viewMatch = Regex.Match(api, @"^web/getlist\(@v\)/views\('([^']+)'\)$");
            if (!viewMatch.Success || !isPost || !"MERGE".Equals(request.Headers["X-HTTP-Method"], StringComparison.OrdinalIgnoreCase))
                return (404, Error($"No endpoint at {path}"));
            var view = list.Views.FirstOrDefault(v => v.Id.ToString().Equals(viewMatch.Groups[1].Value, StringComparison.OrdinalIgnoreCase));
            if (view == null) return (404, Error($"View '{viewMatch.Groups[1].Value}' does not exist."));
            string body;
            using (var reader = new StreamReader(request.InputStream, Encoding.UTF8)) body = reader.ReadToEnd();
            // Only ViewQuery is taken from the body, and any other property in it is ignored,
            // whereas a real server would apply it.
            var viewQuery = JObject.Parse(body)["ViewQuery"];
            if (viewQuery != null) view.ViewQuery = (string)viewQuery;
            return (204, null);
        }

        /// <summary>
        /// The deepest web whose server-relative URL starts the path, comparing whole segments.
        /// </summary>
        private WebData FindWeb(string path)
        {
            path = path.TrimEnd('/');
            return _webs.Where(w =>
                {
                    var url = w.Url.TrimEnd('/');
                    return path.Equals(url, StringComparison.OrdinalIgnoreCase) ||
                           path.StartsWith(url + "/", StringComparison.OrdinalIgnoreCase);
                })
                .OrderByDescending(w => w.Url.TrimEnd('/').Length)
                .FirstOrDefault();
        }

        /// <summary>
        /// One row per site collection, rows startRow to startRow + rowlimit - 1.
        /// </summary>
        private JObject Search(HttpListenerRequest request, string host)
        {
            int.TryParse(request.QueryString["startRow"], out var startRow);
            if (!int.TryParse(request.QueryString["rowlimit"], out var rowLimit)) rowLimit = 10;
            var rows = _sites.Skip(startRow).Take(rowLimit).Select(site =>
            {
                var url = host + site.Url;
                var cells = new[]
                {
                    ("Title", site.Title), ("Path", url), ("OriginalPath", url),
                    ("SiteId", site.Id.ToString()), ("contentclass", "STS_Site")
                }.Select(c => new JObject { ["Key"] = c.Item1, ["Value"] = c.Item2, ["ValueType"] = "Edm.String" });
                return new JObject { ["Cells"] = Results(cells) };
            }).ToList();
            return new JObject
            {
                ["query"] = new JObject
                {
                    ["PrimaryQueryResult"] = new JObject
                    {
                        ["RelevantResults"] = new JObject
                        {
                            ["TotalRows"] = _sites.Count,
                            ["RowCount"] = rows.Count,
                            ["Table"] = new JObject { ["Rows"] = Results(rows) }
                        }
                    }
                }
            };
        }

        private static JObject Results(IEnumerable<JToken> items) => new JObject { ["results"] = new JArray(items) };

        private static JObject WebJson(WebData web, string host) => new JObject
        {
            ["Title"] = web.Title,
            ["Url"] = host + web.Url,
            ["ServerRelativeUrl"] = web.Url
        };

        /// <summary>
        /// RootFolder, ParentWeb and Views are always sent in full, while a real server sends them
        /// only when the request expands them.
        /// </summary>
        private static JObject ListJson(ListData list, WebData web, string host) => new JObject
        {
            ["Id"] = list.Id.ToString(),
            ["Title"] = list.Title,
            ["RootFolder"] = new JObject { ["ServerRelativeUrl"] = list.Url },
            ["ParentWeb"] = new JObject { ["Title"] = web.Title, ["Url"] = host + web.Url },
            ["Views"] = Results(list.Views.Select(v => new JObject
            {
                ["Id"] = v.Id.ToString(),
                ["Title"] = v.Title,
                ["ViewQuery"] = v.ViewQuery
            }))
        };

        private class DataFile
        {
            public List<WebData> Sites { get; set; } = new List<WebData>();
        }

        private class WebData
        {
            public string Url { get; set; }
            public string Title { get; set; }
            public List<ListData> Lists { get; set; } = new List<ListData>();
            public List<WebData> Webs { get; set; } = new List<WebData>();
            [JsonIgnore] public WebData Site { get; set; }
            [JsonIgnore] public Guid Id { get; } = Guid.NewGuid();
        }

        private class ListData
        {
            public string Title { get; set; }
            public string Url { get; set; }
            public List<ViewData> Views { get; set; } = new List<ViewData>();
            [JsonIgnore] public Guid Id { get; set; }
        }

        private class ViewData
        {
            public string Title { get; set; }
            public string ViewQuery { get; set; }
            [JsonIgnore] public Guid Id { get; set; }
        }
    }
}
