// Replacement for the SharePoint client library (stand-in; see README): a client object holds
// what the server sent, but shows a value only once a load asked for it, as the real library does.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace Microsoft.SharePoint.Client
{
    public abstract class ClientObject
    {
        private readonly string[] _plainNames;
        private readonly Dictionary<string, string> _values = new Dictionary<string, string>();
        private readonly HashSet<string> _shown = new HashSet<string>();
        private readonly Dictionary<string, ClientObject> _children = new Dictionary<string, ClientObject>();

        internal ClientObject(ClientRuntimeContext context, Func<Task<JToken>> fetch, params string[] plainNames)
        {
            Context = context;
            Fetch = fetch;
            _plainNames = plainNames;
        }

        internal ClientRuntimeContext Context { get; }

        /// <summary>
        /// Reads this object's data from the server; a child reads it from its parent's.
        /// </summary>
        protected Func<Task<JToken>> Fetch { private get; set; }

        internal Task<JToken> FetchAsync() => Fetch();

        protected T AddChild<T>(string name, Func<Func<Task<JToken>>, T> create) where T : ClientObject
        {
            var child = create(async () => (await FetchAsync())?[name]);
            _children.Add(name, child);
            return child;
        }

        protected string GetValue(string name)
        {
            if (!_shown.Contains(name))
                throw new InvalidOperationException($"The property or field '{name}' has not been initialized. It has not been requested or the request has not been executed.");
            return _values[name];
        }

        protected void SetValue(string name, string value)
        {
            _values[name] = value;
            _shown.Add(name);
        }

        /// <summary>
        /// A value the server sent, whether or not a load asked for it.
        /// </summary>
        internal string RawValue(string name) => _values.TryGetValue(name, out var value) ? value : null;

        /// <summary>
        /// Takes the server's data and shows the member the path names, or the plain values for an
        /// empty path.
        /// </summary>
        internal virtual void Apply(JToken data, string[] path)
        {
            if (data == null || data.Type == JTokenType.Null)
                throw new InvalidOperationException($"{GetType().Name} was not found on the server.");
            foreach (var name in _plainNames) _values[name] = (string)data[name];
            if (!path.Any())
            {
                _shown.UnionWith(_plainNames);
                return;
            }
            if (_children.TryGetValue(path[0], out var child))
                child.Apply(data[path[0]], path.Skip(1).ToArray());
            else if (_plainNames.Contains(path[0]))
                _shown.Add(path[0]);
            else
                throw new NotSupportedException($"{GetType().Name} has no member {path[0]}.");
        }
    }

    public abstract class ClientObjectCollection<T> : ClientObject, IEnumerable<T> where T : ClientObject
    {
        private readonly Func<JToken, T> _createItem;
        private List<T> _items;

        internal ClientObjectCollection(ClientRuntimeContext context, Func<Task<JToken>> fetch, Func<JToken, T> createItem)
            : base(context, fetch)
        {
            _createItem = createItem;
        }

        internal override void Apply(JToken data, string[] itemPath)
        {
            var results = ((JArray)data?["results"])?.ToList()
                          ?? throw new InvalidOperationException($"{GetType().Name} was not found on the server.");
            if (_items == null || _items.Count != results.Count) _items = results.Select(_createItem).ToList();
            for (var i = 0; i < results.Count; i++) _items[i].Apply(results[i], itemPath);
        }

        public IEnumerator<T> GetEnumerator()
        {
            if (_items == null)
                throw new InvalidOperationException("The collection has not been initialized. It has not been requested or the request has not been executed.");
            return _items.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public static class ClientObjectCollectionExtensions
    {
        /// <summary>
        /// Only read as an expression by Load: names what each item of the collection shows.
        /// </summary>
        public static IEnumerable<T> Include<T>(this ClientObjectCollection<T> collection, params Expression<Func<T, object>>[] retrievals)
            where T : ClientObject
        {
            return collection;
        }
    }
}
