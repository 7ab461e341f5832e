// Stands in for the maker's API client SDK (MeldaRix.Api.Client.Requests): the fluent request that becomes
// one HTTP request to the API and its parsed answer.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace MeldaRix.Api.Client.Requests
{
    /// <summary>A request without an answer body.</summary>
    public interface IQuery
    {
        IQuery AddHeader(string key, string value);
        IQuery QueryString(string key, string value);
        void Execute();
        Task ExecuteAsync(CancellationToken token = default(CancellationToken));
    }

    /// <summary>A request whose answer is parsed as <typeparamref name="T"/>.</summary>
    public interface IQuery<T> where T : class
    {
        IQuery<T> AddHeader(string key, string value);
        IQuery<T> QueryString(string key, string value);
        IQuery<T> Expand(string expandProperty);
        IQuery<T> Select(string selectProperty);
        IQuery<T> Filter(string filter);
        IQuery<T> Top(int count);
        IQuery<T> Skip(int count);
        T Execute();
        Task<T> ExecuteAsync(CancellationToken token = default(CancellationToken));
    }

    /// <summary>
    /// One call: the method, the address (an entity URL plus action segments), the query parameters,
    /// the headers and the body. Sent through the client, which signs it and turns an error into an
    /// ODataException.
    /// </summary>
    public class Query<T> : IQuery<T>, IQuery where T : class
    {
        private readonly MeldaRixClient _client;
        private readonly List<string> _actions = new List<string>();
        private readonly List<KeyValuePair<string, string>> _query = new List<KeyValuePair<string, string>>();
        private readonly List<string> _expand = new List<string>();
        private readonly List<string> _select = new List<string>();

        public Query(MeldaRixClient client, HttpMethod method, Uri uri)
        {
            _client = client;
            Method = method;
            Uri = uri;
            Headers = new Dictionary<string, string>();
        }

        public HttpMethod Method { get; }

        public Uri Uri { get; }

        public object Body { get; set; }

        public Dictionary<string, string> Headers { get; }

        internal Query<T> Action(string action)
        {
            _actions.Add(action);
            return this;
        }

        internal Query<T> Param(string key, string value)
        {
            if (value != null)
            {
                _query.Add(new KeyValuePair<string, string>(key, value));
            }
            return this;
        }

        public IQuery<T> AddHeader(string key, string value)
        {
            Headers[key] = value;
            return this;
        }

        IQuery IQuery.AddHeader(string key, string value)
        {
            return (IQuery)AddHeader(key, value);
        }

        public IQuery<T> QueryString(string key, string value)
        {
            return Param(key, value);
        }

        IQuery IQuery.QueryString(string key, string value)
        {
            return Param(key, value);
        }

        public IQuery<T> Expand(string expandProperty)
        {
            _expand.Add(expandProperty);
            return this;
        }

        public IQuery<T> Select(string selectProperty)
        {
            _select.Add(selectProperty);
            return this;
        }

        public IQuery<T> Filter(string filter)
        {
            return Param("$filter", filter);
        }

        public IQuery<T> Top(int count)
        {
            return Param("$top", count.ToString(System.Globalization.CultureInfo.InvariantCulture));
        }

        public IQuery<T> Skip(int count)
        {
            return Param("$skip", count.ToString(System.Globalization.CultureInfo.InvariantCulture));
        }

        /// <summary>The full address: entity URL, "/action" segments, then the query.</summary>
        public Uri BuildUri()
        {
            string baseText = Uri.GetLeftPart(UriPartial.Path).TrimEnd('/');
            foreach (string a in _actions)
            {
                baseText += "/" + a;
            }

            var query = new List<KeyValuePair<string, string>>();
            string existing = Uri.Query.TrimStart('?');
            foreach (string pair in existing.Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int eq = pair.IndexOf('=');
                query.Add(new KeyValuePair<string, string>(Uri.UnescapeDataString(eq < 0 ? pair : pair.Substring(0, eq)),
                    eq < 0 ? string.Empty : Uri.UnescapeDataString(pair.Substring(eq + 1))));
            }
            query.AddRange(_query);
            if (_expand.Count > 0)
            {
                query.Add(new KeyValuePair<string, string>("$expand", string.Join(",", _expand)));
            }
            if (_select.Count > 0)
            {
                query.Add(new KeyValuePair<string, string>("$select", string.Join(",", _select)));
            }

            var sb = new StringBuilder(baseText);
            for (int i = 0; i < query.Count; i++)
            {
                sb.Append(i == 0 ? '?' : '&').Append(Uri.EscapeDataString(query[i].Key)).Append('=').Append(Uri.EscapeDataString(query[i].Value ?? string.Empty));
            }
            return new Uri(sb.ToString());
        }

        public T Execute()
        {
            return ExecuteAsync(CancellationToken.None).ConfigureAwait(false).GetAwaiter().GetResult();
        }

        void IQuery.Execute()
        {
            Execute();
        }

        public Task<T> ExecuteAsync(CancellationToken token = default(CancellationToken))
        {
            return _client.SendAsync<T>(this, token);
        }

        Task IQuery.ExecuteAsync(CancellationToken token)
        {
            return ExecuteAsync(token);
        }
    }

    /// <summary>A request whose answer is the raw body as a stream.</summary>
    public class StreamQuery : Query<Stream>
    {
        public StreamQuery(MeldaRixClient client, HttpMethod method, Uri uri) : base(client, method, uri)
        {
        }
    }
}
