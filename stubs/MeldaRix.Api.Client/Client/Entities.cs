// Stands in for the maker's API client SDK (MeldaRix.Api.Client.Entities): the API's entity sets, each
// method building one request (address, method, body) that the client sends.
using System;
using System.Collections.Generic;
using System.Net.Http;
using MeldaRix.Api.Client.Enums;
using MeldaRix.Api.Client.Models;
using MeldaRix.Api.Client.Requests;

namespace MeldaRix.Api.Client.Enums
{
    /// <summary>Well-known item ids that stand for a user's special folders.</summary>
    public enum ItemAlias
    {
        Root,
        Home,
        Top,
        Box,
        box = Box
    }
}

namespace MeldaRix.Api.Client.Entities
{
    public abstract class EntityBase
    {
        protected EntityBase(MeldaRixClient client, string entity)
        {
            Client = client;
            EntitySet = entity;
        }

        protected MeldaRixClient Client { get; }

        protected string EntitySet { get; }

        protected Uri EntityUri(string id = null)
        {
            return Client.Entity(id == null ? EntitySet : EntitySet + "(" + Uri.EscapeDataString(id) + ")");
        }

        protected Query<T> Query<T>(HttpMethod method, Uri uri, object body = null) where T : class
        {
            return new Query<T>(Client, method, uri) { Body = body };
        }

        protected static readonly HttpMethod Patch = new HttpMethod("PATCH");
    }

    /// <summary>Items: files, folders, links; addressed as Items(id).</summary>
    public class ItemsEntity : EntityBase
    {
        public ItemsEntity(MeldaRixClient client) : base(client, "Items")
        {
        }

        public Uri GetAlias(string alias)
        {
            return EntityUri(alias);
        }

        public Uri GetAlias(ItemAlias alias)
        {
            return EntityUri(alias.ToString().ToLowerInvariant());
        }

        public IQuery<Item> Get(Uri url = null)
        {
            return Query<Item>(HttpMethod.Get, url ?? EntityUri());
        }

        public IQuery<ODataFeed<Item>> GetChildren(Uri url)
        {
            return Query<ODataFeed<Item>>(HttpMethod.Get, url).Action("Children");
        }

        public IQuery<ODataFeed<Item>> GetBreadcrumbs(Uri url)
        {
            return Query<ODataFeed<Item>>(HttpMethod.Get, url).Action("Breadcrumbs");
        }

        public IQuery<Item> Update(Uri url, Item item)
        {
            return Query<Item>(Patch, url, item);
        }

        /// <summary>Sets a file's own properties (e.g. its virus status) by id.</summary>
        public IQuery<File> UpdateFile(string id, File file)
        {
            return Query<File>(Patch, EntityUri(id), file);
        }

        public IQuery<Folder> CreateFolder(Uri parentUrl, Folder folder, bool overwrite = false)
        {
            return Query<Folder>(HttpMethod.Post, parentUrl, folder).Action("Folder").Param("overwrite", overwrite ? "true" : "false");
        }

        public IQuery<SymbolicLink> CreateSymbolicLink(Uri parentUrl, SymbolicLink symbolicLink)
        {
            return Query<SymbolicLink>(HttpMethod.Post, parentUrl, symbolicLink).Action("SymbolicLink");
        }

        public IQuery<ODataFeed<Item>> CheckIfPreviewable(Uri url, IEnumerable<Item> items)
        {
            return Query<ODataFeed<Item>>(HttpMethod.Post, url, items).Action("CheckIfPreviewable");
        }

        public IQuery Delete(Uri url)
        {
            return Query<object>(HttpMethod.Delete, url);
        }

        /// <summary>The file's content; the API may redirect to where it is kept.</summary>
        public IQuery<System.IO.Stream> Download(Uri url, bool redirect = true, bool includeAllVersions = false, bool includeDeleted = false, bool includeThumbnail = false)
        {
            var q = new StreamQuery(Client, HttpMethod.Get, url);
            q.Action("Download");
            q.Param("redirect", redirect ? "true" : "false");
            if (includeAllVersions) q.Param("includeAllVersions", "true");
            if (includeDeleted) q.Param("includeDeleted", "true");
            if (includeThumbnail) q.Param("includeThumbnail", "true");
            return q;
        }
    }

    public class UsersEntity : EntityBase
    {
        public UsersEntity(MeldaRixClient client) : base(client, "Users")
        {
        }

        /// <summary>By id, by e-mail address, or (neither given) the user the client acts for.</summary>
        public IQuery<User> Get(string id = null, string emailAddress = null)
        {
            var q = Query<User>(HttpMethod.Get, EntityUri(id));
            return emailAddress != null ? q.Param("emailaddress", emailAddress) : q;
        }
    }

    public class SharesEntity : EntityBase
    {
        public SharesEntity(MeldaRixClient client) : base(client, "Shares")
        {
        }

        public IQuery<Share> Get(Uri url)
        {
            return Query<Share>(HttpMethod.Get, url);
        }

        public IQuery<Share> Create(Share share, bool notify = false)
        {
            return Query<Share>(HttpMethod.Post, EntityUri(), share).Param("notify", notify ? "true" : "false");
        }

        public IQuery<Share> Update(Uri url, Share share, bool notify = false)
        {
            return Query<Share>(Patch, url, share).Param("notify", notify ? "true" : "false");
        }

        public IQuery<Share> Resend(ShareResendParams parameters)
        {
            return Query<Share>(HttpMethod.Post, EntityUri(), parameters).Action("Resend");
        }
    }

    public class ZonesEntity : EntityBase
    {
        public ZonesEntity(MeldaRixClient client) : base(client, "Zones")
        {
        }

        public IQuery<ODataFeed<Account>> GetTenants(Uri url)
        {
            return Query<ODataFeed<Account>>(HttpMethod.Get, url).Action("Tenants");
        }

        public IQuery<ZoneSecretRotationTelemetryEntry> GetZoneSecretRotationTelemetry(Uri url)
        {
            return Query<ZoneSecretRotationTelemetryEntry>(HttpMethod.Get, url).Action("SecretRotationTelemetry");
        }
    }

    public class FavoritesEntity : EntityBase
    {
        public FavoritesEntity(MeldaRixClient client) : base(client, "Favorites")
        {
        }

        public IQuery<ODataFeed<Favorite>> GetByUser(Uri url)
        {
            return Query<ODataFeed<Favorite>>(HttpMethod.Get, url).Action("Favorites");
        }

        public IQuery<Favorite> CreateByUser(Uri url, Favorite favorite)
        {
            return Query<Favorite>(HttpMethod.Post, url, favorite).Action("Favorites");
        }
    }

    public class FileLockEntity : EntityBase
    {
        public FileLockEntity(MeldaRixClient client) : base(client, "FileLock")
        {
        }

        public IQuery<FileLock> GetByItem(Uri url)
        {
            return Query<FileLock>(HttpMethod.Get, url).Action("FileLock");
        }

        public IQuery<FileLock> UpdateByItem(Uri url, FileLock fileLock)
        {
            return Query<FileLock>(Patch, url, fileLock).Action("FileLock");
        }
    }

    public interface IAccountsEntity
    {
        IQuery<Account> Get(string id = null, bool includeDeleted = false);
        IQuery<AccountPreferences> GetPreferences();
    }

    public class AccountsEntity : EntityBase, IAccountsEntity
    {
        public AccountsEntity(MeldaRixClient client) : base(client, "Accounts")
        {
        }

        public IQuery<Account> Get(string id = null, bool includeDeleted = false)
        {
            var q = Query<Account>(HttpMethod.Get, EntityUri(id));
            return includeDeleted ? q.Param("includeDeleted", "true") : q;
        }

        public IQuery<AccountPreferences> GetPreferences()
        {
            return Query<AccountPreferences>(HttpMethod.Get, EntityUri()).Action("Preferences");
        }
    }

    public class DlpPoliciesEntity : EntityBase
    {
        public DlpPoliciesEntity(MeldaRixClient client) : base(client, "DlpPolicies")
        {
        }

        public IQuery<ItemDlpInfo> UpdateDlpInfoByItem(Uri url, ItemDlpInfo dlpInfo)
        {
            return Query<ItemDlpInfo>(Patch, url, dlpInfo).Action("DlpInfo");
        }
    }

    public class ConnectorSSOEntity : EntityBase
    {
        public ConnectorSSOEntity(MeldaRixClient client) : base(client, "ConnectorSSO")
        {
        }

        public Uri GetEntityUriFromId(string id)
        {
            return EntityUri(id);
        }

        public IQuery<ConnectorSSOCredential> Exchange(Uri url)
        {
            return Query<ConnectorSSOCredential>(HttpMethod.Post, url).Action("Exchange");
        }
    }

    public class EventPipelineEntity : EntityBase
    {
        public EventPipelineEntity(MeldaRixClient client) : base(client, "EventPipeline")
        {
        }

        public IQuery PublishEvent(ConnectorEvent connectorEvent)
        {
            return Query<object>(HttpMethod.Post, EntityUri(), connectorEvent).Action("PublishEvent");
        }
    }
}
