// Replacement for the SharePoint client library (stand-in; see README): Load only queues, and
// ExecuteQueryAsync sends the queued loads and view updates, in order, over HTTP to the REST
// endpoints of the server at the context's URL, then fills the loaded objects.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace Microsoft.SharePoint.Client
{
    public class ClientRuntimeContext : IDisposable
    {
        private readonly HttpClient _http = new HttpClient();
        private readonly List<Func<Task>> _queue = new List<Func<Task>>();

        protected ClientRuntimeContext(string url)
        {
            Url = url.TrimEnd('/');
            _http.DefaultRequestHeaders.Add("Accept", "application/json;odata=verbose");
        }

        public string Url { get; }

        /// <summary>
        /// Queues a load. With no retrievals the object's plain values (or, for a collection, each
        /// item's plain values) become readable; otherwise only the named members do.
        /// </summary>
        public void Load<T>(T clientObject, params Expression<Func<T, object>>[] retrievals) where T : ClientObject
        {
            var paths = retrievals.SelectMany(r => GetPaths(r.Body)).ToList();
            if (!paths.Any()) paths.Add(Array.Empty<string>());
            _queue.Add(async () =>
            {
                var data = await clientObject.FetchAsync();
                foreach (var path in paths) clientObject.Apply(data, path);
            });
        }

        public async Task ExecuteQueryAsync()
        {
            var queue = _queue.ToList();
            _queue.Clear();
            foreach (var step in queue) await step();
        }

        internal void Enqueue(Func<Task> step)
        {
            _queue.Add(step);
        }

        /// <summary>
        /// Member chains such as s => s.RootWeb.Title become ["RootWeb", "Title"]; an Include call
        /// on a collection gives one item path per retrieval.
        /// </summary>
        private static IEnumerable<string[]> GetPaths(Expression body)
        {
            while (body is UnaryExpression unary) body = unary.Operand;
            if (body is MethodCallExpression call && call.Method.Name == nameof(ClientObjectCollectionExtensions.Include))
                return ((NewArrayExpression)call.Arguments[1]).Expressions
                    .Select(e => e is UnaryExpression quote ? quote.Operand : e)
                    .SelectMany(e => GetPaths(((LambdaExpression)e).Body));
            var names = new List<string>();
            while (body is MemberExpression member)
            {
                names.Insert(0, member.Member.Name);
                body = member.Expression;
            }
            if (!(body is ParameterExpression)) throw new NotSupportedException($"Unsupported retrieval: {body}");
            return new[] { names.ToArray() };
        }

        internal async Task<JToken> GetAsync(string url)
        {
            using (var response = await _http.GetAsync(url))
                return await ReadAsync(response);
        }

        internal async Task MergeAsync(string url, JObject body)
        {
            var request = new HttpRequestMessage(HttpMethod.Post, url)
            {
                Content = new StringContent(body.ToString(), Encoding.UTF8, "application/json")
            };
            request.Headers.Add("X-HTTP-Method", "MERGE");
            using (var response = await _http.SendAsync(request))
                await ReadAsync(response);
        }

        private static async Task<JToken> ReadAsync(HttpResponseMessage response)
        {
            var text = await response.Content.ReadAsStringAsync();
            var json = string.IsNullOrWhiteSpace(text) ? new JObject() : JObject.Parse(text);
            if (!response.IsSuccessStatusCode)
                throw new InvalidOperationException((string)json.SelectToken("error.message.value") ?? response.ReasonPhrase);
            return json["d"];
        }

        /// <summary>
        /// Quotes a server-relative URL for the @v parameter: a quote is doubled, then escaped.
        /// </summary>
        internal static string EscapeParameter(string value)
        {
            return Uri.EscapeDataString("'" + value.Replace("'", "''") + "'");
        }

        public void Dispose()
        {
            _http.Dispose();
        }
    }

    public class ClientContext : ClientRuntimeContext
    {
        private Site _site;
        private Web _web;

        public ClientContext(string webFullUrl) : base(webFullUrl)
        {
        }

        public Site Site => _site ?? (_site = new Site(this));

        public Web Web => _web ?? (_web = new Web(this, Url));
    }
}
