// Plain stand-in for the maker's cloud API: the OData requests under /sf/v3, after the zone signature
// check. Answers are built from what was stored.
using System.Net;
using System.Text.RegularExpressions;
using MeldaRix.Api.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CloudApiStandIn
{
    public class ApiHandler
    {
        private static readonly Regex PathPattern = new Regex(@"^/sf/v3/(?<entity>\w+)(\((?<id>[^)]*)\))?(/(?<nav>\w+))?(/(?<nav2>[\w-]+))?/?$", RegexOptions.IgnoreCase);
        private readonly Store _store;
        private readonly string _linkScheme;

        /// <param name="linkScheme">Scheme of the links the WOPI bootstrapper hands out; the request's own
        /// scheme when null (set it to https when a TLS front ends the connection).</param>
        public ApiHandler(Store store, string linkScheme = null)
        {
            _store = store;
            _linkScheme = linkScheme;
        }

        public async Task HandleAsync(HttpContext context)
        {
            Match m = PathPattern.Match(context.Request.Path.Value ?? string.Empty);
            if (!m.Success)
            {
                await Http.Error(context, HttpStatusCode.NotFound, "Unknown resource");
                return;
            }

            var (zone, error) = ZoneSignature.CheckApi(context, _store);
            string sessionUser = null;
            if (zone == null && context.Request.Cookies.TryGetValue("SFAPI_AuthId", out string authId) && _store.AuthIds.TryGetValue(authId, out sessionUser))
            {
                // An administrator signed in through getAuthID.aspx acts for the zone named in the query,
                // or the first zone.
                string named = ((string)context.Request.Query["zoneid"] ?? string.Empty).Split('*')[0];
                zone = _store.Zones.TryGetValue(named, out ZoneRecord z) ? z : _store.Zones.Values.FirstOrDefault() ?? new ZoneRecord { Id = string.Empty, Secret = string.Empty };
            }
            if (zone == null)
            {
                await Http.Error(context, HttpStatusCode.Unauthorized, error);
                return;
            }

            string entity = m.Groups["entity"].Value.ToLowerInvariant();
            string id = m.Groups["id"].Success ? Uri.UnescapeDataString(m.Groups["id"].Value).Trim('\'') : null;
            string nav = m.Groups["nav"].Success ? m.Groups["nav"].Value.ToLowerInvariant() : null;
            string nav2 = m.Groups["nav2"].Success ? m.Groups["nav2"].Value.ToLowerInvariant() : null;
            string method = context.Request.Method.ToUpperInvariant();
            var request = new ApiRequest(context, zone, entity, id, nav, nav2, method, sessionUser);

            try
            {
                switch (entity)
                {
                    case "items": await Items(request); break;
                    case "users": await Users(request); break;
                    case "shares": await Shares(request); break;
                    case "zones": await Zones(request); break;
                    case "accounts": await Accounts(request); break;
                    case "storagecenters": await StorageCenters(request); break;
                    case "connectorsso": await ConnectorSso(request); break;
                    case "eventpipeline": await EventPipeline(request); break;
                    case "upload": await UploadChunk(request); break;
                    case "wopiecosystem": await WopiBootstrapper(request); break;
                    default: await Http.Error(context, HttpStatusCode.NotFound, "Unknown entity " + entity); break;
                }
            }
            catch (JsonException ex)
            {
                await Http.Error(context, HttpStatusCode.BadRequest, "Invalid body: " + ex.Message);
            }
        }

        /// <param name="SessionUserId">The user signed in through getAuthID.aspx when the request came with its cookie.</param>
        public sealed record ApiRequest(HttpContext Context, ZoneRecord Zone, string Entity, string Id, string Nav, string Nav2, string Method, string SessionUserId = null)
        {
            /// <summary>The user the request acts for: zuid of a zone-signed request, else the signed-in user.</summary>
            public string UserId => (string)Context.Request.Query["zuid"] ?? SessionUserId;
            public string Query(string key) => Context.Request.Query[key];
            public bool Expands(string property) => ((string)Context.Request.Query["$expand"] ?? string.Empty)
                .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Any(e => e.Equals(property, StringComparison.OrdinalIgnoreCase));
        }

        // ---- Items -------------------------------------------------------------------------------

        private async Task Items(ApiRequest r)
        {
            HttpContext c = r.Context;
            string id = _store.Resolve(r.Id);
            if (!_store.Items.TryGetValue(id, out StoredItem stored))
            {
                // Items are also addressed by their stream id.
                stored = _store.Items.Values.FirstOrDefault(i => string.Equals(i.Item.StreamID, id, StringComparison.OrdinalIgnoreCase));
                id = stored?.Item.Id ?? id;
            }
            if (stored == null)
            {
                await Http.Error(c, HttpStatusCode.NotFound, "The item that you requested could not be found in the system.");
                return;
            }

            switch (r.Nav, r.Method)
            {
                case (null, "GET"):
                    await Http.Json(c, Present(stored, r));
                    return;
                case (null, "PATCH"):
                case (null, "PUT"):
                    string body = await Http.Body(c);
                    var patch = JObject.Parse(body);
                    patch.Remove("odata.type");
                    patch.Remove("Id");
                    JsonConvert.PopulateObject(patch.ToString(), stored.Item);
                    await Http.Json(c, Present(stored, r));
                    return;
                case (null, "DELETE"):
                    Delete(id, r.Zone.Id);
                    c.Response.StatusCode = 204;
                    return;
                case ("children", "GET"):
                    await Http.Json(c, Feed(_store.ChildrenOf(id).Select(i => Present(i, r)), r));
                    return;
                case ("breadcrumbs", "GET"):
                    var crumbs = new List<Item>();
                    for (string p = stored.ParentId; p != null && _store.Items.TryGetValue(p, out StoredItem parent); p = parent.ParentId)
                    {
                        crumbs.Insert(0, Copy(parent.Item));
                    }
                    if (crumbs.Count > 0 && crumbs[0].Id == Store.RootId)
                    {
                        crumbs[0].Id = "top";
                    }
                    await Http.Json(c, Feed(crumbs, r));
                    return;
                case ("folder", "POST"):
                    await CreateChild(r, id, await Http.Body(c), "fo");
                    return;
                case ("symboliclink", "POST"):
                    await CreateChild(r, id, await Http.Body(c), "sl");
                    return;
                case ("download", "GET"):
                    if (stored.Content == null)
                    {
                        await Http.Error(c, HttpStatusCode.NotFound, "The item has no content");
                        return;
                    }
                    if (string.Equals(r.Query("redirect"), "false", StringComparison.OrdinalIgnoreCase))
                    {
                        // The link to the content instead of the content: zone-signed, good for ten minutes.
                        string linkPath = $"/sf/v3/Items({stored.Item.Id})/Download?zoneid={Uri.EscapeDataString(r.Zone.Id)}&exp={DateTimeOffset.UtcNow.AddMinutes(10).ToUnixTimeSeconds()}";
                        await Http.Json(c, new JObject { ["DownloadUrl"] = $"{c.Request.Scheme}://{c.Request.Host}{linkPath}&h={Uri.EscapeDataString(ZoneSignature.Sign(r.Zone.Secret, linkPath))}" });
                        return;
                    }
                    c.Response.ContentType = "application/octet-stream";
                    await c.Response.Body.WriteAsync(stored.Content);
                    return;
                case ("upload2", "POST"):
                case ("upload", "POST"):
                    var spec = JObject.Parse(await Http.Body(c));
                    string uploadId = Store.NewId("up");
                    _store.Uploads[uploadId] = (id, (string)spec["FileName"] ?? "upload.bin", r.UserId, (bool?)spec["Overwrite"] ?? false, (int?)spec["ExpirationDays"]);
                    string chunk = $"{c.Request.Scheme}://{c.Request.Host}/sf/v3/Upload({uploadId})";
                    await Http.Json(c, new UploadSpecification { Method = UploadMethod.Standard, ChunkUri = new Uri(chunk), FinishUri = new Uri(chunk + "?finish=true") });
                    return;
                case ("dlpinfo", "GET"):
                    await Http.Json(c, stored.DlpInfo ?? new ItemDlpInfo { Status = DlpStatus.Unknown });
                    return;
                case ("dlpinfo", "PATCH"):
                case ("dlpinfo", "PUT"):
                    var dlp = JsonConvert.DeserializeObject<ItemDlpInfo>(await Http.Body(c));
                    stored.DlpInfo = dlp;
                    await Http.Json(c, dlp);
                    return;
                case ("filelock", "GET"):
                    if (stored.Lock == null)
                    {
                        await Http.Error(c, HttpStatusCode.NotFound, "FileLock not found");
                        return;
                    }
                    await Http.Json(c, stored.Lock);
                    return;
                case ("filelock", "PATCH"):
                case ("filelock", "PUT"):
                case ("filelock", "POST"):
                    var fileLock = JsonConvert.DeserializeObject<FileLock>(await Http.Body(c));
                    fileLock.Id ??= id;
                    fileLock.LockId ??= Store.NewId("lk");
                    stored.Lock = fileLock;
                    await Http.Json(c, fileLock);
                    return;
                case ("filelock", "DELETE"):
                    stored.Lock = null;
                    c.Response.StatusCode = 204;
                    return;
                case ("checkifpreviewable", "POST"):
                    var asked = JArray.Parse(await Http.Body(c));
                    var known = asked.Select(a => (string)a["Id"]).Where(i => i != null && _store.Items.ContainsKey(i)).Select(i => Present(_store.Items[i], r));
                    await Http.Json(c, Feed(known, r));
                    return;
                default:
                    await Http.Error(c, HttpStatusCode.NotFound, $"Unknown navigation {r.Nav} for {r.Method}");
                    return;
            }
        }

        private async Task CreateChild(ApiRequest r, string parentId, string body, string prefix)
        {
            JObject json = JObject.Parse(body);
            string name = (string)json["Name"] ?? (string)json["FileName"];
            if (string.IsNullOrWhiteSpace(name))
            {
                await Http.Error(r.Context, HttpStatusCode.BadRequest, "Name is mandatory");
                return;
            }
            StoredItem existing = _store.ChildrenOf(parentId).FirstOrDefault(i => string.Equals(i.Item.Name, name, StringComparison.OrdinalIgnoreCase));
            bool overwrite = string.Equals(r.Query("overwrite"), "true", StringComparison.OrdinalIgnoreCase);
            if (existing != null && !overwrite)
            {
                await Http.Error(r.Context, HttpStatusCode.Conflict, "An item with this name already exists");
                return;
            }
            if (existing != null)
            {
                Delete(existing.Item.Id, r.Zone.Id);
            }
            Item item = prefix == "fo" ? new Folder() : new SymbolicLink();
            json.Remove("odata.type");
            JsonConvert.PopulateObject(json.ToString(), item);
            item.Id = Store.NewId(prefix);
            item.StreamID ??= item.Id;
            item.Name = name;
            item.CreationDate = DateTime.UtcNow;
            var stored = new StoredItem { Item = item, ParentId = parentId, OwnerId = r.UserId };
            _store.Items[item.Id] = stored;
            await Http.Json(r.Context, Present(stored, r), 200);
        }

        /// <summary>Removes the item and what it holds; a removed file that a zone stored goes on the zone's file-cleanup
        /// list with the base path and path it was stored under.</summary>
        private void Delete(string id, string zoneId)
        {
            foreach (StoredItem child in _store.ChildrenOf(id).ToList())
            {
                Delete(child.Item.Id, zoneId);
            }
            if (_store.Items.TryRemove(id, out StoredItem removed) && removed.Storage is { } stored)
            {
                lock (_store.Cleanup)
                {
                    _store.Cleanup.Add(new CleanupEntry
                    {
                        ZoneId = zoneId,
                        InsertDate = DateTime.Now.Ticks,
                        Data = { ["PrimaryStorageBasePath"] = stored.BasePath, ["FilePath"] = stored.FilePath, ["Source"] = "FileCleanup" }
                    });
                }
            }
        }

        /// <summary>A copy of the stored item with its address and the expansions asked for.</summary>
        private Item Present(StoredItem stored, ApiRequest r, bool expand = true)
        {
            Item item = Copy(stored.Item);
            item.url = new Uri($"{r.Context.Request.Scheme}://{r.Context.Request.Host}/sf/v3/Items({item.Id})");
            item.Path = PathOf(stored);
            Store.MarkWopiEndpoint(item, r.Zone);
            if (item is Folder folder)
            {
                folder.Children = expand && r.Expands("Children") ? _store.ChildrenOf(stored.Item.Id).Select(ch => Present(ch, r, false)).ToList() : null;
            }
            if (expand && r.Expands("Owner") && stored.OwnerId != null && _store.Users.TryGetValue(stored.OwnerId, out User owner))
            {
                item.Owner = owner;
            }
            if (expand && r.Expands("Parent") && stored.ParentId != null && _store.Items.TryGetValue(stored.ParentId, out StoredItem parent))
            {
                item.Parent = Present(parent, r, false);
            }
            if (expand && r.Expands("Zone"))
            {
                item.Zone = new Zone { Id = r.Zone.Id, ZoneType = ZoneType.Zone };
            }
            return item;
        }

        /// <summary>"/root" followed by the ids of the item's folders, root first, ending with its parent.</summary>
        private string PathOf(StoredItem stored)
        {
            var ids = new List<string>();
            for (string p = stored.ParentId; p != null && _store.Items.TryGetValue(p, out StoredItem parent) && !ids.Contains(p); p = parent.ParentId)
            {
                ids.Insert(0, p);
            }
            return "/root" + string.Concat(ids.Select(id => "/" + id));
        }

        private static T Copy<T>(T value)
        {
            var settings = new JsonSerializerSettings { TypeNameHandling = TypeNameHandling.None, NullValueHandling = NullValueHandling.Ignore };
            return (T)JsonConvert.DeserializeObject(JsonConvert.SerializeObject(value, settings), value.GetType(), settings);
        }

        private static object Feed<T>(IEnumerable<T> items, ApiRequest r)
        {
            var list = items.ToList();
            int skip = int.TryParse(r.Query("$skip"), out int s) ? s : 0;
            int top = int.TryParse(r.Query("$top"), out int t) ? t : int.MaxValue;
            return new JObject
            {
                ["odata.metadata"] = $"{r.Context.Request.Scheme}://{r.Context.Request.Host}/sf/v3/$metadata#{r.Entity}",
                ["odata.count"] = list.Count,
                ["value"] = JArray.FromObject(list.Skip(skip).Take(top), JsonSerializer.Create(Http.Settings))
            };
        }

        private async Task UploadChunk(ApiRequest r)
        {
            if (r.Id == null || !_store.Uploads.TryRemove(r.Id, out var upload))
            {
                await Http.Error(r.Context, HttpStatusCode.NotFound, "Unknown upload");
                return;
            }
            using var ms = new MemoryStream();
            await r.Context.Request.Body.CopyToAsync(ms);
            // An upload onto a file of the same name is that file's new version (with or without overwrite, as an
            // editor's first and later saves send it): the item keeps its Id and StreamID; no older version is kept here.
            StoredItem existing = _store.ChildrenOf(upload.ParentId).FirstOrDefault(i => i.Item is MeldaRix.Api.Models.File && string.Equals(i.Item.Name, upload.FileName, StringComparison.OrdinalIgnoreCase));
            string name = existing?.Item.Name ?? upload.FileName;
            byte[] content = ms.ToArray();
            string hash = Convert.ToHexString(System.Security.Cryptography.MD5.HashData(content)).ToLowerInvariant();
            var file = (MeldaRix.Api.Models.File)existing?.Item ?? new MeldaRix.Api.Models.File { Id = Store.NewId("fi"), Name = name, FileName = name, CreationDate = DateTime.UtcNow, StreamID = Store.NewId("st") };
            file.FileSizeBytes = content.Length;
            file.VirusStatus = FileVirusStatus.NotScanned;
            if (upload.ExpirationDays != null)
            {
                // -1 (or any day count below 1): the file never expires.
                file.ExpirationDays = upload.ExpirationDays;
                file.ExpirationDate = upload.ExpirationDays > 0 ? file.CreationDate.Value.AddDays(upload.ExpirationDays.Value) : DateTime.SpecifyKind(DateTime.MaxValue, DateTimeKind.Utc);
            }
            _store.Items[file.Id] = new StoredItem { Item = file, ParentId = upload.ParentId, OwnerId = existing?.OwnerId ?? upload.OwnerId ?? r.UserId, Content = content, Lock = existing?.Lock };
            await Http.Json(r.Context, new[] { new { Id = file.Id, Hash = hash, FileName = name, DisplayName = name, Size = content.LongLength, ParentID = upload.ParentId, StreamID = file.StreamID } });
        }

        // ---- Users, favorites ------------------------------------------------------------------------

        private async Task Users(ApiRequest r)
        {
            HttpContext c = r.Context;
            if (r.Id == null && r.Method == "POST")
            {
                var posted = JsonConvert.DeserializeObject<User>(await Http.Body(c));
                if (string.IsNullOrEmpty(posted.Email))
                {
                    await Http.Error(c, HttpStatusCode.BadRequest, "Email is mandatory");
                    return;
                }
                if (_store.FindUserByEmail(posted.Email) != null)
                {
                    await Http.Error(c, HttpStatusCode.Conflict, "A user with this e-mail address already exists");
                    return;
                }
                await Http.Json(c, WithUrl(_store.AddUser(posted.Email), r));
                return;
            }

            User user;
            if (r.Id == null)
            {
                string email = r.Query("emailaddress");
                user = email != null ? _store.FindUserByEmail(email) : (r.UserId != null && _store.Users.TryGetValue(r.UserId, out User me) ? me : null);
            }
            else
            {
                _store.Users.TryGetValue(r.Id, out user);
            }
            if (user == null)
            {
                await Http.Error(c, HttpStatusCode.NotFound, "The user that you requested could not be found in the system.");
                return;
            }

            switch (r.Nav, r.Method)
            {
                case (null, "GET"):
                    JObject json = JObject.FromObject(WithUrl(user, r), JsonSerializer.Create(Http.Settings));
                    if (_store.Roles.TryGetValue(user.Id, out List<string> roles))
                    {
                        json["Roles"] = new JArray(roles);
                    }
                    await Http.Json(c, json);
                    return;
                case ("favorites", "GET"):
                    var favorites = _store.Favorites.GetOrAdd(user.Id, _ => new List<Favorite>());
                    List<Favorite> list;
                    lock (favorites)
                    {
                        list = favorites.Select(f => Copy(f)).ToList();
                    }
                    foreach (Favorite f in list.Where(f => f.Item?.Id != null && _store.Items.ContainsKey(f.Item.Id)))
                    {
                        f.Item = Present(_store.Items[f.Item.Id], r, false);
                    }
                    await Http.Json(c, Feed(list, r));
                    return;
                case ("favorites", "POST"):
                    var favorite = JsonConvert.DeserializeObject<Favorite>(await Http.Body(c), new ODataConverter());
                    favorite.Id ??= Store.NewId("fv");
                    if (favorite.Item != null && favorite.Item.Id == null && favorite.Item.url != null)
                    {
                        // An item given by its address (…/Items(id)) or its stream id.
                        Match addressed = Regex.Match(favorite.Item.url.AbsolutePath, @"/Items\(([^)]+)\)", RegexOptions.IgnoreCase);
                        favorite.Item.Id = addressed.Success ? Uri.UnescapeDataString(addressed.Groups[1].Value).Trim('\'') : null;
                    }
                    if (favorite.Item?.Id == null && favorite.Item?.StreamID != null)
                    {
                        favorite.Item.Id = _store.Items.Values.FirstOrDefault(i => string.Equals(i.Item.StreamID, favorite.Item.StreamID, StringComparison.OrdinalIgnoreCase))?.Item.Id;
                    }
                    var favs = _store.Favorites.GetOrAdd(user.Id, _ => new List<Favorite>());
                    lock (favs)
                    {
                        favs.Add(favorite);
                    }
                    await Http.Json(c, favorite);
                    return;
                default:
                    await Http.Error(c, HttpStatusCode.NotFound, $"Unknown navigation {r.Nav}");
                    return;
            }
        }

        private static User WithUrl(User user, ApiRequest r)
        {
            User copy = Copy(user);
            copy.url = new Uri($"{r.Context.Request.Scheme}://{r.Context.Request.Host}/sf/v3/Users({user.Id})");
            return copy;
        }

        // ---- Shares -------------------------------------------------------------------------------

        private async Task Shares(ApiRequest r)
        {
            HttpContext c = r.Context;
            if (r.Id == null && r.Method == "POST" && r.Nav == null)
            {
                var share = JsonConvert.DeserializeObject<Share>(await Http.Body(c), new ODataConverter());
                share.Id = Store.NewId("s");
                share.CreationDate = DateTime.UtcNow;
                share.Creator = r.UserId != null && _store.Users.TryGetValue(r.UserId, out User creator) ? creator : null;
                share.Uri = new Uri($"{c.Request.Scheme}://{c.Request.Host}/d-{share.Id}");
                share.url = new Uri($"{c.Request.Scheme}://{c.Request.Host}/sf/v3/Shares({share.Id})");
                _store.Shares[share.Id] = share;
                await Http.Json(c, share);
                return;
            }
            if (r.Id == null && r.Method == "POST" && r.Nav == "resend")
            {
                var resend = JObject.Parse(await Http.Body(c));
                string shareId = (string)resend["ShareId"] ?? (string)resend["Id"];
                if (shareId == null || !_store.Shares.TryGetValue(shareId, out Share resent))
                {
                    await Http.Error(c, HttpStatusCode.NotFound, "The share that you requested could not be found in the system.");
                    return;
                }
                // The mail itself is not sent; what it would carry is kept on the share.
                var recipients = (resend["Recipients"] as JArray)?.Select(e => (string)e).Where(e => !string.IsNullOrEmpty(e)).ToList() ?? new List<string>();
                resent.Recipients = (resent.Recipients ?? Enumerable.Empty<ShareAlias>())
                    .Concat(recipients.Select(e => new ShareAlias { Id = Store.NewId("sa"), Email = e, User = _store.FindUserByEmail(e) })).ToList();
                resent.SentMessageTitle = (string)resend["Subject"] ?? resent.SentMessageTitle;
                resent.HasSentMessage = true;
                if ((bool?)resend["NotifyOnUse"] != null)
                {
                    resent.Settings ??= new ShareSettings();
                    resent.Settings.NotifyOnUse = (bool?)resend["NotifyOnUse"];
                }
                resent.LastDateSent = DateTime.UtcNow;
                await Http.Json(c, resent);
                return;
            }
            if (r.Id == null || !_store.Shares.TryGetValue(r.Id, out Share stored))
            {
                await Http.Error(c, HttpStatusCode.NotFound, "The share that you requested could not be found in the system.");
                return;
            }
            switch (r.Method)
            {
                case "GET":
                    await Http.Json(c, stored);
                    return;
                case "PATCH":
                case "PUT":
                    var patch = JObject.Parse(await Http.Body(c));
                    patch.Remove("odata.type");
                    patch.Remove("Id");
                    JsonConvert.PopulateObject(patch.ToString(), stored, new JsonSerializerSettings { Converters = { new ODataConverter() } });
                    await Http.Json(c, stored);
                    return;
                case "DELETE":
                    _store.Shares.TryRemove(r.Id, out _);
                    c.Response.StatusCode = 204;
                    return;
            }
            await Http.Error(c, HttpStatusCode.MethodNotAllowed, "Method not allowed");
        }

        // ---- Zones, accounts, storage centers ---------------------------------------------------------

        private async Task Zones(ApiRequest r)
        {
            HttpContext c = r.Context;
            if (r.Id == null)
            {
                if (r.Method == "POST")
                {
                    var posted = JObject.Parse(await Http.Body(c));
                    ZoneRecord created = _store.AddZone(Store.NewId("zo"), Convert.ToBase64String(System.Security.Cryptography.RandomNumberGenerator.GetBytes(32)), (string)posted["Name"]);
                    MergeZone(created, posted);
                    await Http.Json(c, ZoneJson(created, r, true));
                    return;
                }
                await Http.Json(c, Feed(_store.Zones.Values.Select(z => ZoneJson(z, r, false)), r));
                return;
            }
            if (!_store.Zones.TryGetValue(r.Id, out ZoneRecord zone))
            {
                await Http.Error(c, HttpStatusCode.NotFound, "The zone that you requested could not be found in the system.");
                return;
            }
            switch (r.Nav, r.Method)
            {
                case (null, "GET"):
                    await Http.Json(c, ZoneJson(zone, r, string.Equals(zone.Id, r.Zone.Id, StringComparison.OrdinalIgnoreCase)));
                    return;
                case (null, "PATCH"):
                case (null, "PUT"):
                    MergeZone(zone, JObject.Parse(await Http.Body(c)));
                    await Http.Json(c, ZoneJson(zone, r, false));
                    return;
                case ("storagecenters", "POST"):
                    // A storage center joining the zone: its fields as posted, under a new id.
                    var joined = JObject.Parse(await Http.Body(c));
                    string scId = Store.NewId("sc");
                    var center = new Dictionary<string, string>();
                    foreach (var p in joined.Properties())
                    {
                        center[p.Name] = p.Value.Type == JTokenType.String ? (string)p.Value : p.Value.ToString(Formatting.None);
                    }
                    center["Id"] = scId;
                    center["ZoneId"] = zone.Id;
                    _store.StorageCenters[scId] = center;
                    await Http.Json(c, center);
                    return;
                case ("tenants", "GET"):
                    await Http.Json(c, Feed(new[] { new JObject { ["odata.type"] = "MeldaRix.Api.Models.Account", ["Id"] = _store.AccountId, ["Subdomain"] = _store.Subdomain, ["IsCancelled"] = false } }, r));
                    return;
                case ("metadata", "GET"):
                    await Http.Json(c, Feed(zone.Metadata.Select(kv => new Metadata { Name = kv.Key, Value = kv.Value }), r));
                    return;
                case ("metadata", "POST"):
                    // One entry, or a list of them (the configuration service posts the zone's WOPI and Office urls so).
                    JToken entries = JToken.Parse(await Http.Body(c));
                    foreach (Metadata md in (entries as JArray ?? new JArray(entries)).Select(e => e.ToObject<Metadata>()))
                    {
                        zone.Metadata[md.Name] = md.Value;
                    }
                    await Http.Json(c, entries);
                    return;
                case ("expiredsecrets", "GET"):
                    await Http.Json(c, Feed(ListOf(zone, "ExpiredSecrets"), r));
                    return;
                case ("expiredsecrets", "POST"):
                case ("filemetadata", "POST"):
                    // Kept as posted (one object or an array); the cloud learns these from elsewhere.
                    JToken posted = JToken.Parse(await Http.Body(c));
                    var list = zone.Lists.GetOrAdd(r.Nav, _ => new List<JObject>());
                    lock (list)
                    {
                        list.AddRange(posted is JArray many ? many.OfType<JObject>() : new[] { (JObject)posted });
                    }
                    c.Response.StatusCode = 204;
                    return;
                case ("filemetadata", "GET"):
                    await Http.Json(c, FileMetadata(zone, r));
                    return;
                case ("subdomains", "GET"):
                    await Http.Json(c, new JObject { ["value"] = new JArray(_store.Subdomain) });
                    return;
                case ("encryptionstatus", "POST"):
                case ("encryptedfilesstatus", "POST"):
                    zone.Reports[r.Nav] = JToken.Parse(await Http.Body(c));
                    c.Response.StatusCode = 204;
                    return;
                case ("encryptionstatus", "GET"):
                case ("encryptedfilesstatus", "GET"):
                    if (!zone.Reports.TryGetValue(r.Nav, out JToken report))
                    {
                        await Http.Error(c, HttpStatusCode.NotFound, "Nothing was reported");
                        return;
                    }
                    await Http.Json(c, report);
                    return;
                case ("secretrotationtelemetry", "GET"):
                    var telemetry = (JObject)zone.Telemetry.DeepClone();
                    telemetry["odata.type"] = "MeldaRix.Api.Models.ZoneSecretRotationTelemetryEntry";
                    telemetry["ZoneId"] = zone.Id;
                    await Http.Json(c, telemetry);
                    return;
                case ("secretrotationtelemetry", "PATCH"):
                case ("secretrotationtelemetry", "POST"):
                    zone.Telemetry.Merge(JObject.Parse(await Http.Body(c)));
                    zone.Telemetry["ZoneId"] = zone.Id;
                    await Http.Json(c, zone.Telemetry);
                    return;
            }
            await Http.Error(c, HttpStatusCode.NotFound, $"Unknown navigation {r.Nav}");
        }

        private static List<JObject> ListOf(ZoneRecord zone, string name)
        {
            var list = zone.Lists.GetOrAdd(name, _ => new List<JObject>());
            lock (list)
            {
                return list.Select(o => (JObject)o.DeepClone()).ToList();
            }
        }

        /// <summary>
        /// The zone's stored files after minItemId (ordinal), by ItemId, at most batchSize; an entry with a
        /// CreationDate outside creationMinDate..creationMaxDate is left out. IsBackgroundEncryptionEnabled
        /// is the zone's setting of that name (patched on the zone), true unless set to false.
        /// </summary>
        private static JObject FileMetadata(ZoneRecord zone, ApiRequest r)
        {
            string minItemId = r.Query("minItemId") ?? string.Empty;
            int batchSize = int.TryParse(r.Query("batchSize"), out int b) && b > 0 ? b : int.MaxValue;
            DateTime? min = DateTime.TryParse(r.Query("creationMinDate"), System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AdjustToUniversal, out DateTime from) ? from : null;
            DateTime? max = DateTime.TryParse(r.Query("creationMaxDate"), System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AdjustToUniversal, out DateTime to) ? to : null;
            var files = ListOf(zone, "FileMetadata")
                .Where(f => string.CompareOrdinal((string)f["ItemId"] ?? string.Empty, minItemId) > 0)
                .Where(f => f["CreationDate"] == null || ((min == null || (DateTime)f["CreationDate"] >= min) && (max == null || (DateTime)f["CreationDate"] <= max)))
                .OrderBy(f => (string)f["ItemId"], StringComparer.Ordinal)
                .Take(batchSize);
            return new JObject
            {
                ["ZoneFiles"] = new JArray(files),
                ["IsBackgroundEncryptionEnabled"] = !string.Equals(zone.Properties.GetValueOrDefault("IsBackgroundEncryptionEnabled"), "false", StringComparison.OrdinalIgnoreCase)
            };
        }

        /// <summary>Keeps what a zone's services post or patch: its name, its type (as the API names it) and the other fields as sent.</summary>
        private static void MergeZone(ZoneRecord zone, JObject posted)
        {
            foreach (var p in posted.Properties().Where(p => p.Name != "Id" && p.Name != "odata.type" && p.Name != "Secret"))
            {
                string value = p.Value.Type == JTokenType.String ? (string)p.Value : p.Value.ToString(Formatting.None);
                if (p.Name.Equals("Name", StringComparison.OrdinalIgnoreCase))
                {
                    zone.Name = value;
                }
                else if (p.Name.Equals("ZoneType", StringComparison.OrdinalIgnoreCase))
                {
                    // The API reports its own zone types (Zone, CloudZone, StorageAccelerator): a zone a storage
                    // center creates as "Private" is a Zone.
                    zone.ZoneType = value.Equals("StorageAccelerator", StringComparison.OrdinalIgnoreCase) ? "StorageAccelerator" : "Zone";
                }
                else
                {
                    zone.Properties[p.Name] = value;
                }
            }
        }

        private static JObject ZoneJson(ZoneRecord zone, ApiRequest r, bool withSecret)
        {
            var json = new JObject
            {
                ["odata.type"] = "MeldaRix.Api.Models.Zone",
                ["Id"] = zone.Id,
                ["Name"] = zone.Name,
                ["ZoneType"] = zone.ZoneType,
                ["IsMultiTenant"] = string.Equals(zone.Properties.GetValueOrDefault("IsMultiTenant"), "true", StringComparison.OrdinalIgnoreCase),
                ["url"] = $"{r.Context.Request.Scheme}://{r.Context.Request.Host}/sf/v3/Zones({zone.Id})"
            };
            foreach (var kv in zone.Properties.Where(kv => !kv.Key.Equals("IsMultiTenant", StringComparison.OrdinalIgnoreCase)))
            {
                json[kv.Key] = kv.Value;
            }
            if (withSecret)
            {
                json["Secret"] = zone.Secret;
            }
            return json;
        }

        private async Task Accounts(ApiRequest r)
        {
            if (r.Nav == "preferences" || r.Id == "preferences")
            {
                var prefs = new JObject { ["odata.type"] = "MeldaRix.Api.Models.AccountPreferences" };
                foreach (var kv in _store.AccountPreferences)
                {
                    prefs[kv.Key] = bool.TryParse(kv.Value, out bool b) ? b : kv.Value;
                }
                await Http.Json(r.Context, prefs);
                return;
            }
            await Http.Json(r.Context, new JObject { ["odata.type"] = "MeldaRix.Api.Models.Account", ["Id"] = _store.AccountId, ["Subdomain"] = _store.Subdomain, ["IsCancelled"] = false });
        }

        private async Task StorageCenters(ApiRequest r)
        {
            HttpContext c = r.Context;
            if (r.Method == "POST" || r.Method == "PATCH" || r.Method == "PUT")
            {
                var posted = JObject.Parse(await Http.Body(c));
                string id = r.Id ?? (string)posted["Id"] ?? Store.NewId("sc");
                var record = _store.StorageCenters.GetOrAdd(id, _ => new Dictionary<string, string>());
                foreach (var p in posted.Properties())
                {
                    record[p.Name] = p.Value.Type == JTokenType.String ? (string)p.Value : p.Value.ToString(Formatting.None);
                }
                record["Id"] = id;
                await Http.Json(c, record);
                return;
            }
            if (r.Id == null)
            {
                await Http.Json(c, Feed(_store.StorageCenters.Values, r));
                return;
            }
            if (!_store.StorageCenters.TryGetValue(r.Id, out var sc))
            {
                await Http.Error(c, HttpStatusCode.NotFound, "The storage center that you requested could not be found in the system.");
                return;
            }
            if (r.Method == "DELETE")
            {
                _store.StorageCenters.TryRemove(r.Id, out _);
                c.Response.StatusCode = 204;
                return;
            }
            await Http.Json(c, sc);
        }

        // ---- Connector SSO, events, WOPI bootstrapper -------------------------------------------------

        private async Task ConnectorSso(ApiRequest r)
        {
            if (r.Id == null && r.Method == "POST")
            {
                // A sign-on ticket: {"EncryptedCredentials": ..., "UserPrincipalName": ...}; exchanged once.
                var posted = JObject.Parse(await Http.Body(r.Context));
                string ticketId = Store.NewId("sso");
                _store.ConnectorSso[ticketId] = posted.Properties().ToDictionary(p => p.Name, p => (string)p.Value, StringComparer.OrdinalIgnoreCase);
                await Http.Json(r.Context, new JObject { ["Id"] = ticketId });
                return;
            }
            if (r.Id == null || !_store.ConnectorSso.TryGetValue(r.Id, out var ticket))
            {
                await Http.Error(r.Context, HttpStatusCode.NotFound, "Unknown SSO ticket");
                return;
            }
            if (r.Method == "POST" && r.Nav == "exchange")
            {
                _store.ConnectorSso.TryRemove(r.Id, out _);
                await Http.Json(r.Context, new JObject
                {
                    ["odata.type"] = "MeldaRix.Api.Models.ConnectorSSOCredential",
                    ["EncryptedCredentials"] = ticket.GetValueOrDefault("EncryptedCredentials"),
                    ["DsAuthUser"] = new JObject { ["UserPrincipalName"] = ticket.GetValueOrDefault("UserPrincipalName") }
                });
                return;
            }
            await Http.Error(r.Context, HttpStatusCode.NotFound, "Unknown navigation");
        }

        private async Task EventPipeline(ApiRequest r)
        {
            if (r.Method == "POST")
            {
                _store.Events.Enqueue(JObject.Parse(await Http.Body(r.Context)));
                r.Context.Response.StatusCode = 204;
                return;
            }
            await Http.Json(r.Context, new JArray(_store.Events.ToArray()));
        }

        /// <summary>
        /// A WOPI access token as the zone's WOPI server reads it: eight random characters, an eight-character salt and
        /// the URL-encoded AES ciphertext of the JSON info, keyed by the zone secret (WopiEncryption).
        /// </summary>
        private static string WopiAccessToken(JObject info, string zoneSecret)
        {
            const string letters = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789";
            string random = System.Security.Cryptography.RandomNumberGenerator.GetString(letters, 8);
            string salt = System.Security.Cryptography.RandomNumberGenerator.GetString(letters, 8);
            return random + salt + System.Web.HttpUtility.UrlEncode(new MeldaRix.Storage.Wopi.Models.Auth.WopiEncryption().EncodeData(info.ToString(), salt, zoneSecret));
        }

        /// <summary>
        /// POST WopiEcosystem/wopibootstrapper: the operation is in X-WOPI-EcosystemOperation, the item (id
        /// or stream id) in X-WOPI-WopiSrc, SF_STREAM_ID/SF_FILE_ID or X-WOPI-HostNativeFileName (also a share
        /// link). Answers the fields the WOPI server
        /// reads (access token, lock id, latest file id and hash, a signed download link, the item's
        /// details, the root container); LOCK and UNLOCK change the item's lock.
        /// </summary>
        private async Task WopiBootstrapper(ApiRequest r)
        {
            HttpContext c = r.Context;
            string operation = ((string)c.Request.Headers["X-WOPI-EcosystemOperation"] ?? string.Empty).ToUpperInvariant();
            string wanted = (string)c.Request.Headers["X-WOPI-WopiSrc"] ?? (string)c.Request.Headers["SF_STREAM_ID"] ?? (string)c.Request.Headers["SF_FILE_ID"] ?? (string)c.Request.Headers["X-WOPI-HostNativeFileName"];
            if (wanted != null && Uri.TryCreate(wanted, UriKind.Absolute, out Uri link))
            {
                // A share link (…/d-{share id}) stands for the first item of that share.
                string shareId = link.Segments.Last().Trim('/');
                shareId = shareId.StartsWith("d-", StringComparison.OrdinalIgnoreCase) ? shareId.Substring(2) : shareId;
                wanted = _store.Shares.TryGetValue(shareId, out Share share) ? share.Items?.FirstOrDefault()?.Id ?? wanted : wanted;
            }
            wanted = wanted == null ? null : _store.Resolve(wanted);
            StoredItem stored = wanted == null ? null : _store.Items.Values.FirstOrDefault(i =>
                string.Equals(i.Item.Id, wanted, StringComparison.OrdinalIgnoreCase) || string.Equals(i.Item.StreamID, wanted, StringComparison.OrdinalIgnoreCase));
            if (wanted != null && stored == null)
            {
                await Http.Error(c, HttpStatusCode.NotFound, "The item that you requested could not be found in the system.");
                return;
            }

            string userId = r.UserId;
            string baseUrl = $"{_linkScheme ?? c.Request.Scheme}://{c.Request.Host}";
            string subdomain = c.Request.Host.Host.Split('.')[0];
            var result = new JObject { ["SFHostContext"] = baseUrl };
            // What the access token describes: the file (as BaseFileInfo below), the folder, or the zone itself.
            var tokenInfo = new JObject { ["OwnerId"] = userId, ["MeldaRixUrl"] = baseUrl, ["ZoneId"] = r.Zone.Id, ["DateTimeRequestMade"] = DateTime.UtcNow };
            string wopiEndpoint = stored == null ? null : Store.WopiEndpoint(r.Zone);
            if (stored?.Item is Folder)
            {
                tokenInfo["FolderName"] = stored.Item.Name;
                tokenInfo["WopiEndpoint"] = wopiEndpoint;
                tokenInfo["UserCanCreateChildFolders"] = tokenInfo["UserCanCreateChildFile"] = tokenInfo["UserCanDeleteFolder"] = tokenInfo["UserCanRenameFolder"] = true;
                tokenInfo["MeldaRixSubDomain"] = subdomain;
            }

            if (operation == "GET_ROOT_CONTAINER" || operation == "GET_WOPI_SRC_WITH_ACCESS_TOKEN")
            {
                StoredItem root = _store.Items[Store.RootId];
                result["BootStrapRootContainerInfo"] = new JObject { ["RootContainerInfo"] = new JObject { ["ContainerPointer"] = new JObject { ["Name"] = root.Item.Name, ["Url"] = baseUrl + "/sf/v3/Items(" + root.Item.Id + ")" } } };
                result["BootStrapWopiSrcInfo"] = new JObject { ["WopiSrcInfo"] = new JObject { ["Url"] = baseUrl + "/sf/v3/Items(" + (stored?.Item.Id ?? root.Item.Id) + ")" } };
            }

            if (stored != null)
            {
                if (operation == "LOCK")
                {
                    stored.Lock ??= new FileLock { Id = stored.Item.Id, LockId = Store.NewId("lk"), LockType = LockType.Lock, Owner = userId == null ? null : new Principal { Id = userId }, ExpirationDate = DateTime.UtcNow.AddMinutes(30) };
                }
                else if (operation == "UNLOCK")
                {
                    stored.Lock = null;
                }
                string hash = stored.Content == null ? null : Convert.ToHexString(System.Security.Cryptography.MD5.HashData(stored.Content)).ToLowerInvariant();
                string downloadPath = $"/sf/v3/Items({stored.Item.Id})/Download?zoneid={Uri.EscapeDataString(r.Zone.Id)}&exp={DateTimeOffset.UtcNow.AddMinutes(10).ToUnixTimeSeconds()}";
                string download = baseUrl + downloadPath + "&h=" + Uri.EscapeDataString(ZoneSignature.Sign(r.Zone.Secret, downloadPath));
                result["SFLockId"] = stored.Lock?.LockId;
                result["SFLatestFileId"] = stored.Item.Id;
                result["SFLatestFileHash"] = hash;
                result["SFDownloadUrl"] = download;
                result["SFItemStreamId"] = stored.Item.StreamID ?? stored.Item.Id;
                result["ItemName"] = stored.Item.Name;
                // The WOPI server the item is opened with: the endpoint in the item's own properties.
                result["WopiEndpoint"] = wopiEndpoint;
                result["BaseFileInfo"] = new JObject
                {
                    // The file as the WOPI server addresses it: by its stream (item ids change with versions).
                    ["FileId"] = stored.Item.StreamID ?? stored.Item.Id,
                    ["ItemId"] = stored.Item.Id,
                    ["StreamId"] = stored.Item.StreamID ?? stored.Item.Id,
                    ["FileName"] = stored.Item.Name,
                    ["Title"] = stored.Item.Name,
                    ["FileSizeInBytes"] = (stored.Content?.LongLength ?? stored.Item.FileSizeBytes ?? 0).ToString(System.Globalization.CultureInfo.InvariantCulture),
                    ["FileHash"] = hash,
                    ["FolderId"] = stored.ParentId,
                    ["FileDirectDownloadUrl"] = download,
                    ["UserId"] = userId,
                    ["UserName"] = userId != null && _store.Users.TryGetValue(userId, out User user) ? user.Email : null,
                    ["CanUserEdit"] = true,
                    ["CanUserRename"] = true,
                    ["SupportsCICO"] = true,
                    ["ZoneId"] = r.Zone.Id,
                    ["MeldaRixUrl"] = baseUrl,
                    ["MeldaRixSubDomain"] = subdomain,
                    ["MeldaRixControlPlane"] = c.Request.Host.Host.Substring(c.Request.Host.Host.IndexOf('.') + 1),
                    ["DateTimeRequestMade"] = DateTime.UtcNow
                };
                if (stored.Item is MeldaRix.Api.Models.File)
                {
                    tokenInfo = (JObject)result["BaseFileInfo"];
                }
            }
            result["BootStrapAccessTokenInfo"] = new JObject { ["AccessTokenInfo"] = new JObject { ["AccessToken"] = WopiAccessToken(tokenInfo, r.Zone.Secret) } };
            await Http.Json(c, result);
        }
    }
}
