// Stands in for the Documentum REST .NET client's data model (Emc.Documentum.Rest.Sample.Http.DataModel): the home
// document, repositories, cabinets, folders, documents and content, with the link-following calls the connector makes.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Emc.Documentum.Rest.DataModel.V1.Feed;
using Emc.Documentum.Rest.DataModel.V1.Resources;
using Emc.Documentum.Rest.Sample.Http.Net;
using Newtonsoft.Json;

namespace Emc.Documentum.Rest.Sample.Http.DataModel
{
    /// <summary>A link of a resource: its relation and target.</summary>
    public class Link
    {
        public string Rel { get; set; }

        public string Href { get; set; }
    }

    /// <summary>A resource with links, read through a client that follows them.</summary>
    public class Linkable : IClientBound
    {
        public List<Link> Links { get; set; } = new List<Link>();

        [JsonIgnore]
        public RawHttpClient Client { get; private set; }

        public void SetClient(RawHttpClient client)
        {
            Client = client;
        }

        /// <summary>The target of the link with the given relation, or null.</summary>
        public string LinkHref(string rel)
        {
            return Links?.FirstOrDefault(link => string.Equals(link.Rel, rel, StringComparison.OrdinalIgnoreCase))?.Href;
        }

        protected string RequiredHref(string rel)
        {
            return LinkHref(rel) ?? throw new InvalidOperationException(string.Format("The resource has no '{0}' link.", rel));
        }

        protected Feed<T> GetFeed<T>(string rel, FeedGetOptions options) where T : IClientBound
        {
            var feed = Client.Get<Feed<T>>(RequiredHref(rel), options);
            foreach (var entry in feed.Entries)
            {
                entry.Content?.SetClient(Client);
            }
            return feed;
        }
    }

    /// <summary>The services' home document: where the repositories are listed.</summary>
    public class HomeDoc : IClientBound
    {
        public HomeResources Resources { get; set; }

        [JsonIgnore]
        public RawHttpClient Client { get; private set; }

        public void SetClient(RawHttpClient client)
        {
            Client = client;
        }

        public Feed<T> GetRepositories<T>(FeedGetOptions options) where T : IClientBound
        {
            var feed = Client.Get<Feed<T>>(Resources.Repositories.Href, options);
            foreach (var entry in feed.Entries)
            {
                entry.Content?.SetClient(Client);
            }
            return feed;
        }
    }

    public class HomeResources
    {
        public HomeResource About { get; set; }

        public HomeResource Repositories { get; set; }
    }

    public class HomeResource
    {
        public string Href { get; set; }
    }

    /// <summary>A repository (docbase).</summary>
    public class Repository : Linkable
    {
        public long Id { get; set; }

        public string Name { get; set; }

        public Feed<T> GetCabinets<T>(FeedGetOptions options) where T : IClientBound
        {
            return GetFeed<T>("cabinets", options);
        }

        public User GetCurrentUser(SingleGetOptions options)
        {
            return Client.Get<User>(RequiredHref("current-user"), options);
        }
    }

    /// <summary>A repository object with its properties (object_name, r_object_id, r_object_type, ...).</summary>
    public class PersistentObject : Linkable
    {
        public string Name { get; set; }

        public string Type { get; set; }

        public string Definition { get; set; }

        public Dictionary<string, object> Properties { get; set; } = new Dictionary<string, object>();

        public bool CanUpdate()
        {
            return LinkHref("edit") != null;
        }

        public bool CanDelete()
        {
            return LinkHref("delete") != null;
        }

        public Folder GetParentFolder(SingleGetOptions options)
        {
            return Client.Get<Folder>(RequiredHref("parent"), options);
        }

        public Cabinet GetCabinet(SingleGetOptions options)
        {
            return Client.Get<Cabinet>(RequiredHref("cabinet"), options);
        }

        /// <summary>The object as the services expect it in a create request: its type and properties.</summary>
        internal object NewObjectBody()
        {
            return new { name = Name, type = Type, properties = Properties };
        }
    }

    /// <summary>A folder (or a cabinet read as a folder: it has no parent).</summary>
    public class Folder : PersistentObject
    {
        public bool HasParent()
        {
            return LinkHref("parent") != null;
        }

        public Feed<T> GetFolders<T>(FeedGetOptions options) where T : IClientBound
        {
            return GetFeed<T>("folders", options);
        }

        public Feed<T> GetDocuments<T>(FeedGetOptions options) where T : IClientBound
        {
            return GetFeed<T>("documents", options);
        }

        public Folder CreateSubFolder(Folder newFolder, GenericOptions options)
        {
            return Client.Post<Folder>(RequiredHref("folders"), newFolder.NewObjectBody(), options);
        }

        public Document ImportDocumentWithContent(Document newDocument, Stream content, string mimeType, GenericOptions options)
        {
            return Client.PostMultipart<Document>(RequiredHref("documents"), newDocument.NewObjectBody(), content, mimeType, options);
        }

        /// <summary>Deletes the folder; <c>del-non-empty=true</c> in the options removes its contents too.</summary>
        public void Delete(GenericOptions options)
        {
            Client.Delete(RequiredHref("delete"), options);
        }
    }

    /// <summary>A cabinet: a top-level folder of a repository.</summary>
    public class Cabinet : Folder
    {
    }

    /// <summary>A document (a repository object with content).</summary>
    public class Document : PersistentObject
    {
        public void Delete()
        {
            Client.Delete(RequiredHref("delete"), null);
        }

        /// <summary>Replaces the document's primary content.</summary>
        public ContentPart CreateContent(Stream content, string mimeType, GenericOptions options)
        {
            var part = Client.PostRaw<ContentPart>(RequiredHref("contents"), content, mimeType, options);
            part.SetClient(Client);
            return part;
        }

        public ContentPart GetPrimaryContent(SingleGetOptions options)
        {
            return Client.Get<ContentPart>(RequiredHref("primary-content"), options);
        }
    }

    /// <summary>A content of a document: its media is behind the <c>enclosure</c> link.</summary>
    public class ContentPart : Linkable
    {
        public Dictionary<string, object> Properties { get; set; } = new Dictionary<string, object>();

        public Stream GetContentMediaStream()
        {
            return Client.GetRaw(RequiredHref("enclosure"));
        }
    }
}

namespace Emc.Documentum.Rest.DataModel.V1.Feed
{
    /// <summary>A collection: its entries, each carrying the object (inline) as content.</summary>
    public class Feed<T>
    {
        public List<Entry<T>> Entries { get; set; } = new List<Entry<T>>();
    }

    public class Entry<T>
    {
        public string Title { get; set; }

        public T Content { get; set; }
    }
}

namespace Emc.Documentum.Rest.DataModel.V1.Resources
{
    using Emc.Documentum.Rest.Sample.Http.DataModel;

    /// <summary>A repository user; the current user's home (default folder) is a cabinet.</summary>
    public class User : Linkable
    {
        public string Name { get; set; }

        public Cabinet GetHomeCabinet(SingleGetOptions options)
        {
            return Client.Get<Cabinet>(RequiredHref("default-folder"), options);
        }
    }
}

namespace Emc.Documentum.Rest.Sample.Http.Utillity
{
    using Emc.Documentum.Rest.Sample.Http.DataModel;

    public static class ObjectUtil
    {
        /// <summary>The value of a property of the object, or null.</summary>
        public static object FindProperty(PersistentObject obj, string name)
        {
            object value = null;
            return obj?.Properties != null && obj.Properties.TryGetValue(name, out value) ? value : null;
        }
    }
}
