// Replacement for the SharePoint client library (stand-in; see README): the objects that the
// program reads, each fetched from the REST endpoint of its own web.
using System;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace Microsoft.SharePoint.Client
{
    public class Site : ClientObject
    {
        internal Site(ClientContext context) : base(context, () => ReadSiteAsync(context), "Url", "ServerRelativeUrl")
        {
            RootWeb = AddChild("RootWeb", fetch => new Web(context, fetch));
        }

        private static async Task<JToken> ReadSiteAsync(ClientContext context)
        {
            var site = await context.GetAsync($"{context.Url}/_api/site");
            site["RootWeb"] = await context.GetAsync($"{(string)site["Url"]}/_api/site/RootWeb");
            return site;
        }

        public string Url => GetValue("Url");

        public Web RootWeb { get; }
    }

    public class Web : ClientObject
    {
        private readonly string _url;

        internal Web(ClientRuntimeContext context, string url)
            : this(context, () => context.GetAsync($"{url}/_api/web"))
        {
            _url = url;
        }

        internal Web(ClientRuntimeContext context, Func<Task<JToken>> fetch)
            : base(context, fetch, "Title", "Url", "ServerRelativeUrl")
        {
        }

        private string RequestUrl => _url ?? RawValue("Url");

        public string Url => GetValue("Url");

        public string Title => GetValue("Title");

        /// <summary>
        /// In this stub, each read of Lists or Webs builds a new collection, so loading web.Lists
        /// and then reading web.Lists again throws as not initialized. In the client library, the
        /// property gives back the same object every time.
        /// </summary>
        public ListCollection Lists => new ListCollection(Context, RequestUrl);

        public WebCollection Webs => new WebCollection(Context, RequestUrl);

        public List GetList(string serverRelativeUrl) => new List(Context, RequestUrl, serverRelativeUrl);
    }

    public class List : ClientObject
    {
        internal List(ClientRuntimeContext context, string webUrl, string url) : base(context, null, "Id", "Title")
        {
            WebUrl = webUrl;
            ServerRelativeUrl = url;
            Fetch = () => context.GetAsync($"{webUrl}/_api/web/GetList(@v)?$expand=RootFolder,Views&@v={ClientRuntimeContext.EscapeParameter(ServerRelativeUrl)}");
            RootFolder = AddChild("RootFolder", fetch => new Folder(context, fetch));
            Views = AddChild("Views", fetch => new ViewCollection(context, fetch, this));
        }

        internal string WebUrl { get; }

        /// <summary>
        /// Known from GetList, or from the server's data for a list of a collection.
        /// </summary>
        internal string ServerRelativeUrl { get; private set; }

        public string Title => GetValue("Title");

        public Folder RootFolder { get; }

        public ViewCollection Views { get; }

        internal override void Apply(JToken data, string[] path)
        {
            base.Apply(data, path);
            ServerRelativeUrl = ServerRelativeUrl ?? (string)data.SelectToken("RootFolder.ServerRelativeUrl");
        }
    }

    public class Folder : ClientObject
    {
        internal Folder(ClientRuntimeContext context, Func<Task<JToken>> fetch)
            : base(context, fetch, "ServerRelativeUrl")
        {
        }

        public string ServerRelativeUrl => GetValue("ServerRelativeUrl");
    }

    public class View : ClientObject
    {
        private readonly List _list;

        internal View(ClientRuntimeContext context, List list) : base(context, null, "Id", "Title", "ViewQuery")
        {
            _list = list;
        }

        public string Title => GetValue("Title");

        public string ViewQuery
        {
            get => GetValue("ViewQuery");
            set => SetValue("ViewQuery", value);
        }

        /// <summary>
        /// Queues the change of ViewQuery that the next ExecuteQueryAsync sends.
        /// </summary>
        public void Update()
        {
            var viewQuery = ViewQuery;
            var url = $"{_list.WebUrl}/_api/web/GetList(@v)/Views('{RawValue("Id")}')?@v={ClientRuntimeContext.EscapeParameter(_list.ServerRelativeUrl)}";
            Context.Enqueue(() => Context.MergeAsync(url, new JObject { ["ViewQuery"] = viewQuery }));
        }
    }

    public class ListCollection : ClientObjectCollection<List>
    {
        internal ListCollection(ClientRuntimeContext context, string webUrl)
            : base(context, () => context.GetAsync($"{webUrl}/_api/web/lists?$expand=RootFolder,Views"),
                data => new List(context, webUrl, null))
        {
        }
    }

    public class WebCollection : ClientObjectCollection<Web>
    {
        internal WebCollection(ClientRuntimeContext context, string webUrl)
            : base(context, () => context.GetAsync($"{webUrl}/_api/web/webs"), data => new Web(context, (string)data["Url"]))
        {
        }
    }

    public class ViewCollection : ClientObjectCollection<View>
    {
        internal ViewCollection(ClientRuntimeContext context, Func<Task<JToken>> fetch, List list)
            : base(context, fetch, data => new View(context, list))
        {
        }
    }
}
