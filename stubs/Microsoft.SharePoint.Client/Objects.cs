// Stands in for SharePoint's client object model (Microsoft.SharePoint.Client): the site, its folders, files, list
// items, lists and users, as the SharePoint connector (017) reads and changes them through the SharePoint stand-in.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.SharePoint.Client.Taxonomy;
using Newtonsoft.Json.Linq;

namespace Microsoft.SharePoint.Client
{
    public enum MoveOperations
    {
        None = 0,
        Overwrite = 1,
        AllowBrokenThickets = 8,
        BypassApprovePermission = 64,
    }

    public enum CheckinType
    {
        MinorCheckIn = 0,
        MajorCheckIn = 1,
        OverwriteCheckIn = 2,
    }

    public enum CheckOutType
    {
        Online = 0,
        Offline = 1,
        None = 2,
    }

    public class ClientResult<T>
    {
        public T Value { get; internal set; }
    }

    /// <summary>Objects of one kind read together: the children of a folder, the fields of a list.</summary>
    public class ClientObjectCollection<T> : ClientObject, IEnumerable<T>
    {
        private readonly Func<IEnumerable<T>> read;
        internal List<T> Items;

        internal ClientObjectCollection(ClientRuntimeContext context, Func<IEnumerable<T>> read) : base(context)
        {
            this.read = read;
        }

        public int Count => Loaded().Count;

        public T this[int index] => Loaded()[index];

        internal override void Refresh()
        {
            Items = read().ToList();
        }

        private List<T> Loaded()
        {
            if (Items == null)
            {
                throw new CollectionNotInitializedException();
            }
            return Items;
        }

        public IEnumerator<T> GetEnumerator() => Loaded().GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class CollectionNotInitializedException : ClientRequestException
    {
        public CollectionNotInitializedException()
            : base("The collection has not been initialized. It has not been requested or the request has not been executed. It may need to be explicitly requested.")
        {
        }
    }

    /// <summary>An object that stands at a server-relative URL of the site.</summary>
    public abstract class SecurableObject : ClientObject
    {
        internal string Path;

        protected SecurableObject(ClientRuntimeContext context, string path) : base(context)
        {
            Path = path;
        }

        internal static IDictionary<string, string> Url(string path, string kind = null)
        {
            var query = new Dictionary<string, string> { ["url"] = path };
            if (kind != null)
            {
                query["kind"] = kind;
            }
            return query;
        }
    }

    public class Web : SecurableObject
    {
        internal Web(ClientRuntimeContext context) : base(context, null)
        {
        }

        public string Title => Get<string>(nameof(Title));

        public string ServerRelativeUrl => Get<string>(nameof(ServerRelativeUrl));

        public DateTime Created => Get<DateTime>(nameof(Created));

        public DateTime LastItemModifiedDate => Get<DateTime>(nameof(LastItemModifiedDate));

        internal override void Refresh()
        {
            Data = (JObject)Context.Call("GET", "web", null);
            Path = Data.Value<string>("serverRelativeUrl");
        }

        public File GetFileByServerRelativeUrl(string serverRelativeUrl)
        {
            return new File(Context, serverRelativeUrl);
        }

        public Folder GetFolderByServerRelativeUrl(string serverRelativeUrl)
        {
            return new Folder(Context, serverRelativeUrl);
        }

        /// <summary>The list (document library) whose root folder holds the given server-relative URL.</summary>
        public List GetList(string strUrl)
        {
            return new List(Context, strUrl);
        }
    }

    public class Folder : SecurableObject
    {
        private FolderCollection folders;
        private FileCollection files;
        private ListItem item;

        internal Folder(ClientRuntimeContext context, string path) : base(context, path)
        {
        }

        internal Folder(ClientRuntimeContext context, JObject data) : this(context, data.Value<string>("serverRelativeUrl"))
        {
            Data = data;
        }

        public string Name => Get<string>(nameof(Name));

        public string ServerRelativeUrl => Get<string>(nameof(ServerRelativeUrl));

        public DateTime TimeCreated => Get<DateTime>(nameof(TimeCreated));

        public DateTime TimeLastModified => Get<DateTime>(nameof(TimeLastModified));

        public FolderCollection Folders => folders ?? (folders = new FolderCollection(Context, this));

        public FileCollection Files => files ?? (files = new FileCollection(Context, this));

        public ListItem ListItemAllFields => item ?? (item = new ListItem(Context, Path, Data?["fields"] as JObject));

        /// <summary>Moves the folder, with what it holds, to <paramref name="newUrl"/> (a server-relative URL).</summary>
        public void MoveTo(string newUrl)
        {
            string path = Path;
            Context.AddQuery(() => Context.Call("POST", "move", new Dictionary<string, string> { ["url"] = path, ["to"] = newUrl, ["overwrite"] = "0" }));
        }

        internal override void Refresh()
        {
            Data = (JObject)Context.Call("GET", "object", Url(Path, "folder"));
            Path = Data.Value<string>("serverRelativeUrl");
            item?.Fill(Data["fields"] as JObject);
        }
    }

    public class FolderCollection : ClientObjectCollection<Folder>
    {
        private readonly Folder parent;

        internal FolderCollection(ClientRuntimeContext context, Folder parent)
            : base(context, () => ((JArray)context.Call("GET", "children", SecurableObject.Url(parent.Path, "folder"))).Select(o => new Folder(context, (JObject)o)))
        {
            this.parent = parent;
        }

        /// <summary>Adds a folder at <paramref name="url"/> (a name under this folder, or a server-relative URL).</summary>
        public Folder Add(string url)
        {
            string path = url.StartsWith("/") ? url : parent.Path.TrimEnd('/') + "/" + url;
            var folder = new Folder(Context, path);
            Context.AddQuery(() => folder.Data = (JObject)Context.Call("POST", "folder", SecurableObject.Url(path)));
            return folder;
        }
    }

    public class FileCollection : ClientObjectCollection<File>
    {
        internal FileCollection(ClientRuntimeContext context, Folder parent)
            : base(context, () => ((JArray)context.Call("GET", "children", SecurableObject.Url(parent.Path, "file"))).Select(o => new File(context, (JObject)o)))
        {
        }
    }

    public class File : SecurableObject
    {
        private ListItem item;

        internal File(ClientRuntimeContext context, string path) : base(context, path)
        {
        }

        internal File(ClientRuntimeContext context, JObject data) : this(context, data.Value<string>("serverRelativeUrl"))
        {
            Data = data;
        }

        public string Name => Get<string>(nameof(Name));

        public string ServerRelativeUrl => Get<string>(nameof(ServerRelativeUrl));

        public long Length => Get<long>(nameof(Length));

        public DateTime TimeCreated => Get<DateTime>(nameof(TimeCreated));

        public DateTime TimeLastModified => Get<DateTime>(nameof(TimeLastModified));

        public CheckOutType CheckOutType => Get<CheckOutType>(nameof(CheckOutType));

        /// <summary>The user holding the file checked out; a user object with no values when none does.</summary>
        public User LockedByUser => new User(Context, Data?["lockedByUser"] as JObject);

        public ListItem ListItemAllFields => item ?? (item = new ListItem(Context, Path, Data?["fields"] as JObject));

        internal override void Refresh()
        {
            Data = (JObject)Context.Call("GET", "object", Url(Path, "file"));
            Path = Data.Value<string>("serverRelativeUrl");
            item?.Fill(Data["fields"] as JObject);
        }

        public void MoveTo(string newUrl, MoveOperations flags)
        {
            string path = Path;
            Context.AddQuery(() => Context.Call("POST", "move", new Dictionary<string, string>
            {
                ["url"] = path,
                ["to"] = newUrl,
                ["overwrite"] = (flags & MoveOperations.Overwrite) != 0 ? "1" : "0"
            }));
        }

        public void CheckOut()
        {
            string path = Path;
            Context.AddQuery(() => Context.Call("POST", "checkout", Url(path)));
        }

        public void CheckIn(string comment, CheckinType checkInType)
        {
            string path = Path;
            Context.AddQuery(() => Context.Call("POST", "checkin", new Dictionary<string, string>
            {
                ["url"] = path,
                ["comment"] = comment ?? string.Empty,
                ["type"] = checkInType.ToString()
            }));
        }

        public void UndoCheckOut()
        {
            string path = Path;
            Context.AddQuery(() => Context.Call("POST", "undocheckout", Url(path)));
        }

        /// <summary>Reads the file's content straight from its URL (an HTTP GET, outside the query batch).</summary>
        public static FileInformation OpenBinaryDirect(ClientContext context, string serverRelativeUrl)
        {
            // The whole content is copied into memory before this returns, so the stream never
            // reads from the HTTP response; in the client object model FileInformation.Stream
            // reads the response as it arrives.
            var stream = new MemoryStream();
            context.Send("GET", ContentUrl(context, serverRelativeUrl), null, null, stream);
            stream.Position = 0;
            return new FileInformation(stream);
        }

        /// <summary>Writes the file's content straight to its URL (an HTTP PUT, outside the query batch).</summary>
        public static void SaveBinaryDirect(ClientContext context, string serverRelativeUrl, Stream stream, bool overwriteIfExists)
        {
            var buffer = new MemoryStream();
            stream.CopyTo(buffer);
            context.Send("PUT", ContentUrl(context, serverRelativeUrl) + (overwriteIfExists ? string.Empty : "?overwrite=0"), buffer.ToArray(), "application/octet-stream");
        }

        private static string ContentUrl(ClientContext context, string serverRelativeUrl)
        {
            var site = new Uri(context.Url);
            var builder = new UriBuilder(site.Scheme, site.Host, site.Port, serverRelativeUrl);
            return builder.Uri.AbsoluteUri;
        }
    }

    public sealed class FileInformation : IDisposable
    {
        internal FileInformation(Stream stream)
        {
            Stream = stream;
        }

        public Stream Stream { get; }

        public void Dispose()
        {
            Stream.Dispose();
        }
    }

    public class User : ClientObject
    {
        internal User(ClientRuntimeContext context, JObject data) : base(context)
        {
            Data = data ?? new JObject();
        }

        public string Email => Data.Value<string>("email");

        public string Title => Data.Value<string>("title");

        public string LoginName => Data.Value<string>("loginName");

        /// <summary>
        /// Loading a user does nothing here. It keeps only what came with its file, and is empty
        /// when nothing came.
        /// </summary>
        internal override void Refresh()
        {
        }
    }

    /// <summary>The list item behind a file or folder: its field values by internal name.</summary>
    public class ListItem : SecurableObject
    {
        private readonly Dictionary<string, object> values = new Dictionary<string, object>();
        private readonly Dictionary<string, object> changed = new Dictionary<string, object>();

        internal ListItem(ClientRuntimeContext context, string path, JObject fields) : base(context, path)
        {
            Fill(fields);
        }

        public object this[string fieldName]
        {
            get
            {
                if (Data == null)
                {
                    throw new PropertyOrFieldNotInitializedException();
                }
                values.TryGetValue(fieldName, out var value);
                return value;
            }
            set
            {
                values[fieldName] = value;
                changed[fieldName] = value;
            }
        }

        internal override void Refresh()
        {
            Fill((JObject)Context.Call("GET", "object", Url(Path))["fields"]);
        }

        internal void Fill(JObject fields)
        {
            if (fields == null)
            {
                return;
            }
            Data = fields;
            values.Clear();
            foreach (var property in fields.Properties())
            {
                values[property.Name] = FromJson(property.Value);
            }
        }

        /// <summary>Sends the values set since the item was read (a rename when FileLeafRef is among them).</summary>
        public void Update()
        {
            var body = new JObject();
            foreach (var pair in changed)
            {
                body[pair.Key] = ToJson(pair.Value);
            }
            changed.Clear();
            var item = this;
            Context.AddQuery(() =>
            {
                var answer = (JObject)Context.Call("POST", "update", Url(item.Path), body);
                item.Path = answer.Value<string>("serverRelativeUrl");
                item.Fill(answer["fields"] as JObject);
            });
        }

        /// <summary>Moves the item (and what a folder holds) to the site's recycle bin.</summary>
        public ClientResult<Guid> Recycle()
        {
            var result = new ClientResult<Guid>();
            string path = Path;
            Context.AddQuery(() => result.Value = Guid.Parse((string)Context.Call("POST", "recycle", Url(path))["id"]));
            return result;
        }

        internal static object FromJson(JToken token)
        {
            switch (token)
            {
                case JObject o when o["termGuid"] != null:
                    return TaxonomyFieldValue.FromJson(o);
                case JArray a when a.Count > 0 && a[0] is JObject:
                    return new TaxonomyFieldValueCollection(a.Select(t => TaxonomyFieldValue.FromJson((JObject)t)));
                case JArray a:
                    return a.Select(t => (string)t).ToArray();
                case JValue v:
                    return v.Value;
                default:
                    return null;
            }
        }

        internal static JToken ToJson(object value)
        {
            switch (value)
            {
                case null:
                    return JValue.CreateNull();
                case TaxonomyFieldValue term:
                    return term.ToJson();
                case TaxonomyFieldValueCollection terms:
                    return new JArray(terms.Select(t => t.ToJson()));
                case string[] strings:
                    return new JArray(strings);
                default:
                    return JToken.FromObject(value);
            }
        }
    }

    /// <summary>A document library: its title, id, fields (columns) and content types.</summary>
    public class List : SecurableObject
    {
        internal List(ClientRuntimeContext context, string path) : base(context, path)
        {
            Fields = new FieldCollection(context, this, () => ((JArray)Data["fields"]).Select(f => Field.FromJson(context, (JObject)f)));
            ContentTypes = new ContentTypeCollection(context, this);
        }

        public FieldCollection Fields { get; }

        public ContentTypeCollection ContentTypes { get; }

        internal override void Refresh()
        {
            Data = (JObject)Context.Call("GET", "list", Url(Path));
            Fields.Refresh();
            ContentTypes.Refresh();
        }
    }

    public class FieldCollection : ClientObjectCollection<Field>
    {
        private readonly ClientObject owner;

        internal FieldCollection(ClientRuntimeContext context, ClientObject owner, Func<IEnumerable<Field>> read) : base(context, read)
        {
            this.owner = owner;
        }

        /// <summary>The field with this internal name or title (as loaded with its list).</summary>
        public Field GetByInternalNameOrTitle(string strName)
        {
            return this.FirstOrDefault(f => f.InternalName == strName)
                ?? this.FirstOrDefault(f => string.Equals(f.Title, strName, StringComparison.OrdinalIgnoreCase))
                ?? throw new ArgumentException("Column '" + strName + "' does not exist. It may have been deleted by another user.");
        }

        internal override void Refresh()
        {
            if (owner.Data == null)
            {
                owner.Refresh();
                return;
            }
            base.Refresh();
        }
    }

    public class ContentType : ClientObject
    {
        internal ContentType(ClientRuntimeContext context, JObject data, IEnumerable<Field> fields) : base(context)
        {
            Data = data;
            Fields = new FieldCollection(context, this, () => fields);
            Fields.Refresh();
        }

        public string Name => Get<string>(nameof(Name));

        public FieldCollection Fields { get; }

        /// <summary>
        /// Loading a content type does nothing here. Its name and fields stay as they were read
        /// with its list.
        /// </summary>
        internal override void Refresh()
        {
        }
    }

    public class ContentTypeCollection : ClientObjectCollection<ContentType>
    {
        private readonly List list;

        internal ContentTypeCollection(ClientRuntimeContext context, List list)
            : base(context, () => ((JArray)list.Data["contentTypes"]).Select(c => new ContentType(context, (JObject)c,
                ((JArray)c["fields"]).Select(name => list.Fields.First(f => f.InternalName == (string)name)))))
        {
            this.list = list;
        }

        internal override void Refresh()
        {
            if (list.Data == null)
            {
                list.Refresh();
                return;
            }
            base.Refresh();
        }
    }
}
