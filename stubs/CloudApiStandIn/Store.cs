// Plain stand-in for the maker's cloud API: the in-memory state (zones and their secrets, users, items
// and their contents, shares, locks, favorites, DLP results, events, storage centers, the file-cleanup
// list). Nothing is kept across runs.
using System.Collections.Concurrent;
using MeldaRix.Api.Models;

namespace CloudApiStandIn
{
    public class ZoneRecord
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Secret { get; set; }
        public string ZoneType { get; set; } = "Zone";
        public Dictionary<string, string> Metadata { get; set; } = new Dictionary<string, string>();
        public Newtonsoft.Json.Linq.JObject Telemetry { get; set; } = new Newtonsoft.Json.Linq.JObject();
        /// <summary>The other fields the zone's services post or patch (ZoneServices, Version, ...).</summary>
        public Dictionary<string, string> Properties { get; set; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>Lists kept for the zone's services (ExpiredSecrets, FileMetadata), as posted.</summary>
        public ConcurrentDictionary<string, List<Newtonsoft.Json.Linq.JObject>> Lists { get; } = new ConcurrentDictionary<string, List<Newtonsoft.Json.Linq.JObject>>(StringComparer.OrdinalIgnoreCase);
        /// <summary>The last report the zone's services posted, by name (EncryptionStatus, EncryptedFilesStatus).</summary>
        public ConcurrentDictionary<string, Newtonsoft.Json.Linq.JToken> Reports { get; } = new ConcurrentDictionary<string, Newtonsoft.Json.Linq.JToken>(StringComparer.OrdinalIgnoreCase);
    }

    public class StoredItem
    {
        public Item Item { get; set; }
        public string ParentId { get; set; }
        public string OwnerId { get; set; }
        public byte[] Content { get; set; }
        /// <summary>The MD5 (hex) a zone reported for a file whose content it keeps itself.</summary>
        public string Hash { get; set; }
        public ItemDlpInfo DlpInfo { get; set; }
        public FileLock Lock { get; set; }
        /// <summary>Where a zone stored the file, as its upload or copy notice named it: the base path (storage provider
        /// and bucket) and the file's path below it; null for a file that no zone stored.</summary>
        public (string BasePath, string FilePath)? Storage { get; set; }
    }

    /// <summary>A file posted in parts (file.aspx op=upload-threaded), kept until it is finished.</summary>
    public class PartedUpload
    {
        public string Id { get; set; }
        public string ZoneId { get; set; }
        public string ParentId { get; set; }
        public string FileName { get; set; }
        public long FileSize { get; set; }
        /// <summary>The parts received, by byte offset.</summary>
        public SortedDictionary<long, (int Index, byte[] Bytes)> Parts { get; } = new SortedDictionary<long, (int, byte[])>();

        /// <summary>The parts that follow each other without a gap from offset 0: their count, the last one's index and their bytes.</summary>
        public (int Count, int LastIndex, byte[] Bytes) Leading()
        {
            lock (this)
            {
                using var bytes = new MemoryStream();
                int count = 0, lastIndex = 0;
                foreach (var part in Parts)
                {
                    if (part.Key != bytes.Length)
                    {
                        break;
                    }
                    bytes.Write(part.Value.Bytes);
                    count++;
                    lastIndex = part.Value.Index;
                }
                return (count, lastIndex, bytes.ToArray());
            }
        }

        /// <summary>The whole file, or null while the parts do not cover it.</summary>
        public byte[] Assemble()
        {
            byte[] leading = Leading().Bytes;
            return leading.LongLength == FileSize ? leading : null;
        }
    }

    public class CleanupEntry
    {
        public string ZoneId { get; set; }
        public long InsertDate { get; set; }
        public Dictionary<string, string> Data { get; set; } = new Dictionary<string, string>();
    }

    public class Store
    {
        public const string RootId = "fotop";

        public ConcurrentDictionary<string, ZoneRecord> Zones { get; } = new ConcurrentDictionary<string, ZoneRecord>(StringComparer.OrdinalIgnoreCase);
        public ConcurrentDictionary<string, User> Users { get; } = new ConcurrentDictionary<string, User>(StringComparer.OrdinalIgnoreCase);
        public ConcurrentDictionary<string, StoredItem> Items { get; } = new ConcurrentDictionary<string, StoredItem>(StringComparer.OrdinalIgnoreCase);
        public ConcurrentDictionary<string, Share> Shares { get; } = new ConcurrentDictionary<string, Share>(StringComparer.OrdinalIgnoreCase);
        public ConcurrentDictionary<string, List<Favorite>> Favorites { get; } = new ConcurrentDictionary<string, List<Favorite>>(StringComparer.OrdinalIgnoreCase);
        public ConcurrentDictionary<string, Dictionary<string, string>> StorageCenters { get; } = new ConcurrentDictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
        /// <summary>Sessions of getAuthID.aspx: authid to the id of the signed-in user.</summary>
        public ConcurrentDictionary<string, string> AuthIds { get; } = new ConcurrentDictionary<string, string>();
        /// <summary>The account roles of a user (by id), e.g. AdminZones.</summary>
        public ConcurrentDictionary<string, List<string>> Roles { get; } = new ConcurrentDictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        public ConcurrentDictionary<string, Dictionary<string, string>> ConnectorSso { get; } = new ConcurrentDictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
        public ConcurrentQueue<Newtonsoft.Json.Linq.JObject> Events { get; } = new ConcurrentQueue<Newtonsoft.Json.Linq.JObject>();
        public List<CleanupEntry> Cleanup { get; } = new List<CleanupEntry>();
        /// <summary>Uploads asked for (Upload/Upload2) and not yet sent; ExpirationDays as the request gave it (-1: never).</summary>
        public ConcurrentDictionary<string, (string ParentId, string FileName, string OwnerId, bool Overwrite, int? ExpirationDays)> Uploads { get; } = new ConcurrentDictionary<string, (string, string, string, bool, int?)>();
        public Dictionary<string, PartedUpload> PartedUploads { get; } = new Dictionary<string, PartedUpload>();
        public ConcurrentDictionary<string, (string ItemId, DateTime Expires)> DownloadTokens { get; } = new ConcurrentDictionary<string, (string, DateTime)>();
        public Dictionary<string, string> AccountPreferences { get; } = new Dictionary<string, string> { ["EnableSharingConnectorItems"] = "true" };

        public string AccountId { get; set; } = "acstandin";
        public string Subdomain { get; set; } = "standin";

        public Store()
        {
            Items[RootId] = new StoredItem { Item = new Folder { Id = RootId, Name = "Root", Children = null }, ParentId = null };
        }

        public ZoneRecord AddZone(string id, string secret, string name = null)
        {
            var zone = new ZoneRecord { Id = id, Secret = secret, Name = name ?? id };
            Zones[id] = zone;
            return zone;
        }

        public User AddUser(string email, string id = null)
        {
            var user = new User { Id = id ?? "us" + Guid.NewGuid().ToString("N").Substring(0, 12), Email = email, Username = email };
            Users[user.Id] = user;
            return user;
        }

        public User FindUserByEmail(string email)
        {
            return Users.Values.FirstOrDefault(u => string.Equals(u.Email, email, StringComparison.OrdinalIgnoreCase));
        }

        public static string NewId(string prefix)
        {
            return prefix + Guid.NewGuid().ToString("N").Substring(0, 16);
        }

        /// <summary>Resolves the aliases (top, root, home, box) to the root folder.</summary>
        public string Resolve(string id)
        {
            if (id == null)
            {
                return RootId;
            }
            switch (id.ToLowerInvariant())
            {
                case "top":
                case "root":
                case "home":
                case "box":
                    return RootId;
                default:
                    return id;
            }
        }

        /// <summary>
        /// Gives an item as it is handed out the zone's current WOPI server (the "Wopi-Url" zone metadata the
        /// configuration service posts), as the item property WopiEndpoint through which the WOPI server links the
        /// items it lists: the cloud gives every item its zone's endpoint, whenever the item was made. The endpoint is
        /// the zone's address without the "/WopiServer" the configuration service appends, as the WOPI server's
        /// links add it again.
        /// </summary>
        public static void MarkWopiEndpoint(Item item, ZoneRecord zone)
        {
            string wopiEndpoint = WopiEndpoint(zone);
            if (wopiEndpoint != null)
            {
                item.ExtensionData["Properties"] = new Newtonsoft.Json.Linq.JObject { ["WopiEndpoint"] = wopiEndpoint };
            }
        }

        /// <summary>The zone's WOPI endpoint as items and tokens carry it; null while the zone has no "Wopi-Url".</summary>
        public static string WopiEndpoint(ZoneRecord zone)
        {
            if (zone == null || !zone.Metadata.TryGetValue("Wopi-Url", out string wopiUrl) || string.IsNullOrEmpty(wopiUrl))
            {
                return null;
            }
            wopiUrl = wopiUrl.TrimEnd('/');
            return wopiUrl.EndsWith("/WopiServer", StringComparison.OrdinalIgnoreCase) ? wopiUrl[..^"/WopiServer".Length] : wopiUrl;
        }

        public IEnumerable<StoredItem> ChildrenOf(string id)
        {
            return Items.Values.Where(i => string.Equals(i.ParentId, id, StringComparison.OrdinalIgnoreCase)).OrderBy(i => i.Item.Name, StringComparer.OrdinalIgnoreCase);
        }
    }
}
