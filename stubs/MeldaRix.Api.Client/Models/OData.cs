// Stands in for the maker's API models (MeldaRix.Api.Models): the OData base types the connectors and
// the API proxy build their answers from.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MeldaRix.Api.Models
{
    /// <summary>Base of every API model: its address, its OData type and the properties no member holds.</summary>
    public partial class ODataObject
    {
        private string _type;

        public ODataObject()
        {
        }

        public ODataObject(ODataContext context)
        {
            Context = context;
        }

        [JsonProperty("odata.metadata", NullValueHandling = NullValueHandling.Ignore)]
        public string MetadataUrl { get; set; }

        [JsonProperty("odata.type")]
        public string __type
        {
            get { return _type ?? "MeldaRix.Api.Models." + GetType().Name; }
            set { _type = value; }
        }

        public string Id { get; set; }

        [JsonProperty("url", NullValueHandling = NullValueHandling.Ignore)]
        public Uri url { get; set; }

        /// <summary>The request the object answers; not sent.</summary>
        [JsonIgnore]
        public ODataContext Context { get; set; }

        /// <summary>Properties of the JSON that no member of the class holds.</summary>
        [JsonExtensionData]
        public IDictionary<string, JToken> ExtensionData { get; set; } = new Dictionary<string, JToken>();

        /// <summary>The extra properties as text, written back to the JSON on serialisation.</summary>
        [JsonIgnore]
        public PropertyView Properties
        {
            get { return new PropertyView(this); }
        }

        /// <summary>
        /// Lets the visitor see this object (first as ODataObject, then as each type from its base down
        /// to its own, e.g. Item then Folder) and then every model it holds, with path growing by the
        /// member name.
        /// </summary>
        public virtual void Accept(ODataObjectVisitor visitor, string path)
        {
            ODataVisiting.Accept(this, visitor, path, new HashSet<object>(ReferenceEqualityComparer.Instance));
        }

        /// <summary>Text view over <see cref="ExtensionData"/>.</summary>
        public sealed class PropertyView : IEnumerable<KeyValuePair<string, string>>
        {
            private readonly ODataObject _owner;

            internal PropertyView(ODataObject owner)
            {
                _owner = owner;
            }

            public ICollection<string> Keys
            {
                get { return _owner.ExtensionData.Keys.ToList(); }
            }

            public int Count
            {
                get { return _owner.ExtensionData.Count; }
            }

            public string this[string key]
            {
                get
                {
                    JToken token = _owner.ExtensionData[key];
                    return token == null || token.Type == JTokenType.Null ? null : token.Type == JTokenType.String ? (string)token : token.ToString(Formatting.None);
                }
                set { _owner.ExtensionData[key] = value == null ? JValue.CreateNull() : new JValue(value); }
            }

            public bool ContainsKey(string key)
            {
                return _owner.ExtensionData.ContainsKey(key);
            }

            public void Add(string key, string value)
            {
                _owner.ExtensionData.Add(key, value == null ? JValue.CreateNull() : new JValue(value));
            }

            public bool Remove(string key)
            {
                return _owner.ExtensionData.Remove(key);
            }

            public IEnumerator<KeyValuePair<string, string>> GetEnumerator()
            {
                return Keys.Select(k => new KeyValuePair<string, string>(k, this[k])).GetEnumerator();
            }

            IEnumerator IEnumerable.GetEnumerator()
            {
                return GetEnumerator();
            }
        }
    }

    internal sealed class ReferenceEqualityComparer : IEqualityComparer<object>
    {
        public static readonly ReferenceEqualityComparer Instance = new ReferenceEqualityComparer();

        public new bool Equals(object x, object y)
        {
            return ReferenceEquals(x, y);
        }

        public int GetHashCode(object obj)
        {
            return System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(obj);
        }
    }

    internal static class ODataVisiting
    {
        public static void Accept(ODataObject o, ODataObjectVisitor visitor, string path, HashSet<object> seen)
        {
            if (o == null || !seen.Add(o))
            {
                return;
            }

            // The visitor sees the object at every level of its type chain, base first: as ODataObject,
            // then e.g. as Item, then as Folder (each level that has a Visit of its own).
            visitor.Visit(o, path);
            var chain = new List<Type>();
            for (Type t = o.GetType(); t != null && t != typeof(ODataObject); t = t.BaseType)
            {
                chain.Insert(0, t);
            }
            foreach (Type t in chain)
            {
                MethodInfo typed = typeof(ODataObjectVisitor).GetMethod("Visit", new[] { t, typeof(string) });
                if (typed != null && typed.GetParameters()[0].ParameterType == t)
                {
                    typed.Invoke(visitor, new object[] { o, path });
                }
            }

            foreach (PropertyInfo p in o.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                if (p.GetIndexParameters().Length > 0 || !p.CanRead || p.Name == nameof(ODataObject.Context))
                {
                    continue;
                }

                if (typeof(ODataObject).IsAssignableFrom(p.PropertyType))
                {
                    Accept((ODataObject)p.GetValue(o), visitor, path + "/" + p.Name, seen);
                }
                else if (typeof(IEnumerable).IsAssignableFrom(p.PropertyType) && p.PropertyType != typeof(string))
                {
                    if (p.GetValue(o) is IEnumerable list)
                    {
                        foreach (object child in list)
                        {
                            if (child is ODataObject odata)
                            {
                                Accept(odata, visitor, path + "/" + p.Name, seen);
                            }
                        }
                    }
                }
            }
        }
    }

    /// <summary>A list answer: the items, their count and the next page link.</summary>
    public class ODataFeed<T> : ODataObject where T : ODataObject
    {
        public ODataFeed()
        {
            Feed = new List<T>();
        }

        public ODataFeed(IEnumerable<T> feed, string entitySet) : this(feed, entitySet, null)
        {
        }

        public ODataFeed(IEnumerable<T> feed, string entitySet, ODataContext context) : base(context)
        {
            Feed = feed == null ? new List<T>() : feed.ToList();
            count = Feed.Count;
            if (context != null && context.BaseUri != null && entitySet != null)
            {
                MetadataUrl = context.BaseUri + "$metadata#" + entitySet;
            }
        }

        [JsonProperty("odata.count")]
        public int count { get; set; }

        /// <summary>
        /// Applies the request's $filter (as the context holds it) to the feed. Understood forms, joined
        /// by " and ": "Prop eq 'value'", "Prop ne 'value'", "startswith(Prop, 'value') eq true" and
        /// "isof('Type')"; a filter in another form leaves the feed as it is.
        /// </summary>
        public void ApplyFilters()
        {
            string filter = Context?.QueryValue("$filter");
            if (string.IsNullOrWhiteSpace(filter) || Feed == null)
            {
                count = Feed?.Count ?? 0;
                return;
            }
            var tests = new List<Func<T, bool>>();
            foreach (string part in System.Text.RegularExpressions.Regex.Split(filter, @"\s+and\s+", System.Text.RegularExpressions.RegexOptions.IgnoreCase))
            {
                Func<T, bool> test = ODataFilter.Parse<T>(part.Trim());
                if (test == null)
                {
                    count = Feed.Count;
                    return;
                }
                tests.Add(test);
            }
            Feed = Feed.Where(i => tests.All(t => t(i))).ToList();
            count = Feed.Count;
        }

        /// <summary>Applies $skip and $top; count stays the number before paging.</summary>
        public void ApplyPagingFilters()
        {
            if (Feed == null)
            {
                return;
            }
            count = Feed.Count;
            int skip, top;
            IEnumerable<T> paged = Feed;
            if (int.TryParse(Context?.QueryValue("$skip"), out skip) && skip > 0)
            {
                paged = paged.Skip(skip);
            }
            if (int.TryParse(Context?.QueryValue("$top"), out top) && top >= 0)
            {
                paged = paged.Take(top);
            }
            Feed = paged.ToList();
        }

        [JsonProperty("odata.nextLink", NullValueHandling = NullValueHandling.Ignore)]
        public string nextLink { get; set; }

        [JsonProperty("value")]
        public List<T> Feed { get; set; }
    }

    internal static class ODataFilter
    {
        private static readonly System.Text.RegularExpressions.Regex Compare = new System.Text.RegularExpressions.Regex(@"^(\w+)\s+(eq|ne)\s+'(.*)'$", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        private static readonly System.Text.RegularExpressions.Regex StartsWith = new System.Text.RegularExpressions.Regex(@"^startswith\((\w+),\s*'(.*)'\)(\s+eq\s+true)?$", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        private static readonly System.Text.RegularExpressions.Regex IsOf = new System.Text.RegularExpressions.Regex(@"^isof\('([\w.]+)'\)$", System.Text.RegularExpressions.RegexOptions.IgnoreCase);

        public static Func<T, bool> Parse<T>(string expr)
        {
            System.Text.RegularExpressions.Match m = Compare.Match(expr);
            if (m.Success)
            {
                string prop = m.Groups[1].Value, value = m.Groups[3].Value;
                bool eq = m.Groups[2].Value.Equals("eq", StringComparison.OrdinalIgnoreCase);
                return i => string.Equals(Read(i, prop), value, StringComparison.OrdinalIgnoreCase) == eq;
            }
            m = StartsWith.Match(expr);
            if (m.Success)
            {
                string prop = m.Groups[1].Value, value = m.Groups[2].Value;
                return i => (Read(i, prop) ?? string.Empty).StartsWith(value, StringComparison.OrdinalIgnoreCase);
            }
            m = IsOf.Match(expr);
            if (m.Success)
            {
                string type = m.Groups[1].Value.Substring(m.Groups[1].Value.LastIndexOf('.') + 1);
                return i => i != null && i.GetType().Name == type;
            }
            return null;
        }

        private static string Read(object o, string prop)
        {
            PropertyInfo p = o?.GetType().GetProperty(prop, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
            return p == null ? null : Convert.ToString(p.GetValue(o), System.Globalization.CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// The request an answer is built for: its address, the API root (everything up to "/v3/"), the
    /// $expand list and the navigation path the answer sits on.
    /// </summary>
    public class ODataContext
    {
        public ODataContext()
        {
            Expand = new List<string>();
            Path = string.Empty;
        }

        public ODataContext(Uri current) : this()
        {
            Current = current;
            if (current != null)
            {
                string s = current.GetLeftPart(UriPartial.Path);
                int v3 = s.IndexOf("/v3/", StringComparison.OrdinalIgnoreCase);
                BaseUri = v3 >= 0 ? s.Substring(0, v3 + 4) : current.GetLeftPart(UriPartial.Authority) + "/";
                string query = current.Query.TrimStart('?');
                foreach (string pair in query.Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    int eq = pair.IndexOf('=');
                    string key = Uri.UnescapeDataString(eq < 0 ? pair : pair.Substring(0, eq));
                    if (key.Equals("$expand", StringComparison.OrdinalIgnoreCase) && eq >= 0)
                    {
                        Expand.AddRange(Uri.UnescapeDataString(pair.Substring(eq + 1).Replace('+', ' '))
                            .Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(e => e.Trim()));
                    }
                }
            }
        }

        /// <summary>A copy, so a nested answer can move along its own path.</summary>
        public ODataContext(Uri current, string navigationProperty) : this(current)
        {
            NavigationProperty = navigationProperty;
        }

        public ODataContext(ODataContext context) : this()
        {
            if (context != null)
            {
                Current = context.Current;
                BaseUri = context.BaseUri;
                Expand = new List<string>(context.Expand);
                Path = context.Path;
                NavigationProperty = context.NavigationProperty;
            }
        }

        public Uri Current { get; set; }

        /// <summary>A query parameter of the request, unescaped; null when absent.</summary>
        public string QueryValue(string key)
        {
            if (Current == null)
            {
                return null;
            }
            foreach (string pair in Current.Query.TrimStart('?').Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int eq = pair.IndexOf('=');
                string k = Uri.UnescapeDataString(eq < 0 ? pair : pair.Substring(0, eq));
                if (k.Equals(key, StringComparison.OrdinalIgnoreCase))
                {
                    return eq < 0 ? string.Empty : Uri.UnescapeDataString(pair.Substring(eq + 1).Replace('+', ' '));
                }
            }
            return null;
        }

        public string BaseUri { get; set; }

        public List<string> Expand { get; set; }

        public string Path { get; set; }

        public string NavigationProperty { get; set; }
    }

    /// <summary>The "message" part of an OData error body.</summary>
    public class ODataExceptionMessage
    {
        public string lang { get; set; } = "en-US";

        public string value { get; set; }
    }

    /// <summary>Why a request failed, beyond its status code.</summary>
    public enum ExceptionReason
    {
        None = 0,
        FileConflict
    }

    /// <summary>An error answered as {"code": ..., "message": {"lang": ..., "value": ...}}.</summary>
    public class ODataException : Exception
    {
        public ODataException()
        {
        }

        public ODataException(HttpStatusCode code, string message) : this(code, message, null)
        {
        }

        public ODataException(HttpStatusCode code, string message, Exception inner) : base(message, inner)
        {
            this.code = code;
            this.message = new ODataExceptionMessage { value = message };
        }

        public ODataException(HttpStatusCode code, string message, Exception inner = null, ExceptionReason reason = ExceptionReason.None) : this(code, message, inner)
        {
            this.reason = reason;
        }

        public HttpStatusCode code { get; set; }

        public ODataExceptionMessage message { get; set; }

        public ExceptionReason reason { get; set; }

        public override string Message
        {
            get { return message?.value ?? base.Message; }
        }
    }
}

namespace MeldaRix.Api.Models
{
    public partial class Capability
    {
        public Capability(CapabilityName name)
        {
            Name = name;
        }
    }

    public partial class FileLock
    {
        public FileLock(string id, string lockId)
        {
            Id = id;
            LockId = lockId;
        }
    }
}

namespace MeldaRix.Api.Models
{
    public partial class Item
    {
        /// <summary>
        /// Leaves the item as a deferred reference: only its id, address and type are kept, every other
        /// property is cleared, so the answer carries the link and not the content.
        /// </summary>
        public void SetDeferred()
        {
            foreach (PropertyInfo p in GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                if (!p.CanWrite || p.GetIndexParameters().Length > 0 || p.DeclaringType == typeof(ODataObject))
                {
                    continue;
                }
                p.SetValue(this, null);
            }
        }
    }

    public partial class SimpleSearchQuery
    {
        /// <summary>The same search as a full query: one parent, the text, and the item type when given.</summary>
        public SearchQuery ToSearchQuery()
        {
            return new SearchQuery
            {
                Query = new Query
                {
                    ParentID = string.IsNullOrEmpty(ParentID) ? new List<string>() : new List<string> { ParentID },
                    SearchQuery = SearchQuery,
                    ItemTypes = string.IsNullOrEmpty(ItemType) ? null : new List<string> { ItemType }
                },
                Paging = new QueryPaging(),
                Sort = new QuerySorting()
            };
        }
    }
}
