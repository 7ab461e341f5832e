// Plain stand-in for the maker's cloud API: the v1 endpoints (getAuthID.aspx, zone.aspx,
// storagecenter.aspx, file.aspx) and the file-cleanup list (queue.aspx), answered from the in-memory state.
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using MeldaRix.Api.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CloudApiStandIn
{
    public class RestHandler
    {
        private readonly Store _store;
        private readonly string _adminUser;
        private readonly string _adminPassword;
        private readonly string _downloadScheme;

        /// <param name="downloadScheme">Scheme of the file links handed out (file.aspx op=download); the
        /// request's own scheme when null (set it to https when a TLS front ends the connection).</param>
        public RestHandler(Store store, string adminUser, string adminPassword, string downloadScheme = null)
        {
            _store = store;
            _adminUser = adminUser;
            _adminPassword = adminPassword;
            _downloadScheme = downloadScheme;
        }

        public async Task HandleAsync(HttpContext context)
        {
            // The raw body is kept: the signed storage-center notices post plain text or XML, the
            // threaded upload posts the parts' bytes.
            context.Request.EnableBuffering();
            byte[] rawBody;
            using (var buffer = new MemoryStream())
            {
                await context.Request.Body.CopyToAsync(buffer);
                rawBody = buffer.ToArray();
            }
            context.Request.Body.Position = 0;

            var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var q in context.Request.Query)
            {
                values[q.Key] = q.Value;
            }
            if (context.Request.HasFormContentType)
            {
                foreach (var f in await context.Request.ReadFormAsync())
                {
                    values.TryAdd(f.Key, f.Value);
                }
            }
            string page = Path.GetFileNameWithoutExtension(context.Request.Path.Value ?? string.Empty).ToLowerInvariant();
            string op = values.GetValueOrDefault("op")?.ToLowerInvariant();

            if (page == "getauthid")
            {
                if (op == "login" && values.GetValueOrDefault("username") == _adminUser && values.GetValueOrDefault("password") == _adminPassword)
                {
                    string authId = Guid.NewGuid().ToString("N");
                    _store.AuthIds[authId] = _store.FindUserByEmail(_adminUser).Id;
                    await V1Json(context, new Dictionary<string, string> { ["authid"] = authId });
                }
                else
                {
                    await V1Json(context, new Dictionary<string, string> { ["authid"] = string.Empty });
                }
                return;
            }

            if (page == "queue")
            {
                await Queue(context, values, op);
                return;
            }

            if (page == "file")
            {
                await FilePage(context, values, op, rawBody);
                return;
            }

            // zone.aspx and storagecenter.aspx need a login (authid), except the zone-signed notices of
            // finished recoveries, copies and uploads.
            ZoneRecord signer = page == "storagecenter" && (op == "recoverycomplete" || op == "copycomplete" || op == "uploadcomplete") ? ZoneSignature.CheckRest(context, _store).Zone : null;
            if (signer != null)
            {
                await Notice(context, values, op, signer, Encoding.UTF8.GetString(rawBody));
                return;
            }
            if (values.GetValueOrDefault("authid") == null || !_store.AuthIds.ContainsKey(values["authid"]))
            {
                await Text(context, "ERROR: not logged in", HttpStatusCode.Unauthorized);
                return;
            }

            if (page == "zone")
            {
                await Zone(context, values, op);
            }
            else
            {
                await StorageCenter(context, values, op);
            }
        }

        /// <summary>
        /// The zone's notices on storagecenter.aspx: recoverycomplete (body "SUCCESS" or, with error=1,
        /// the reason), copycomplete and uploadcomplete (an UploadNotification as XML, whose files are
        /// registered as new items under the metadata's pid, the root when there is none, and acknowledged;
        /// or, with error={code}, the failure as text). Where the zone stored each file is kept for the file-cleanup
        /// list: its FilePath below the base path of metadata bp (the bucket alone, as the copy services send it,
        /// is named \s3\{bucket} as in the copy requests).
        /// Each is recorded as an event (read back through GET /sf/v3/EventPipeline).
        /// </summary>
        private async Task Notice(HttpContext context, Dictionary<string, string> values, string op, ZoneRecord zone, string body)
        {
            var notice = new JObject
            {
                ["Op"] = op,
                ["OpId"] = values.GetValueOrDefault("opid"),
                ["ZoneId"] = zone.Id,
                ["Error"] = values.GetValueOrDefault("error"),
                ["Body"] = body
            };
            if (op == "recoverycomplete")
            {
                _store.Events.Enqueue(notice);
                await Http.Json(context, new { error = false, value = values.GetValueOrDefault("opid") });
                return;
            }

            notice["FilePath"] = values.GetValueOrDefault("filepath");
            if (values.ContainsKey("error"))
            {
                _store.Events.Enqueue(notice);
                context.Response.StatusCode = 200;
                return;
            }

            XmlElement root;
            try
            {
                var document = new XmlDocument { XmlResolver = null };
                document.LoadXml(body);
                root = document.DocumentElement;
            }
            catch (XmlException ex)
            {
                await Text(context, "ERROR: invalid notification: " + ex.Message, HttpStatusCode.BadRequest);
                return;
            }
            var metadata = root.SelectNodes("Metadata/Entry").OfType<XmlElement>()
                .GroupBy(e => e.GetAttribute("Key"), StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.Last().GetAttribute("Value"), StringComparer.OrdinalIgnoreCase);
            string parentId = _store.Resolve(metadata.GetValueOrDefault("pid"));
            string basePath = metadata.GetValueOrDefault("bp");
            basePath = string.IsNullOrEmpty(basePath) || basePath.Contains('\\') ? basePath : @"\s3\" + basePath;
            if (!_store.Items.TryGetValue(parentId, out StoredItem parent) || parent.Item is not Folder)
            {
                await Text(context, "ERROR: parent folder not found", HttpStatusCode.NotFound);
                return;
            }

            var ack = new XmlDocument();
            XmlElement ackRoot = ack.CreateElement("UploadAcknowledgement");
            ack.AppendChild(ackRoot);
            ackRoot.SetAttribute("ShareID", string.Empty);
            XmlElement savedFiles = ack.CreateElement("SavedFiles");
            XmlElement savedItems = ack.CreateElement("SavedItems");
            ackRoot.AppendChild(savedFiles);
            ackRoot.AppendChild(savedItems);
            var saved = new JArray();
            foreach (XmlElement file in root.SelectNodes("Items/File").OfType<XmlElement>())
            {
                string name = file.GetAttribute("Filename");
                long.TryParse(file.GetAttribute("Size"), out long size);
                // The copy never overwrites (it sends overwrite=false): a taken name gets " (1)".
                if (_store.ChildrenOf(parentId).Any(i => string.Equals(i.Item.Name, name, StringComparison.OrdinalIgnoreCase)))
                {
                    name = Path.GetFileNameWithoutExtension(name) + " (1)" + Path.GetExtension(name);
                }
                var item = new MeldaRix.Api.Models.File
                {
                    Id = Store.NewId("fi"),
                    Name = name,
                    FileName = name,
                    FileSizeBytes = size,
                    Description = metadata.GetValueOrDefault("details"),
                    CreationDate = DateTime.UtcNow,
                    StreamID = Store.NewId("st"),
                    VirusStatus = FileVirusStatus.NotScanned
                };
                _store.Items[item.Id] = new StoredItem { Item = item, ParentId = parentId, Hash = file.GetAttribute("Hash"),
                    Storage = string.IsNullOrEmpty(basePath) ? null : (basePath, file.GetAttribute("FilePath")) };

                XmlElement id = ack.CreateElement("FileID");
                id.InnerText = item.Id;
                savedFiles.AppendChild(id);
                XmlElement savedItem = ack.CreateElement("File");
                savedItem.SetAttribute("Filename", name);
                savedItem.SetAttribute("Size", size.ToString(System.Globalization.CultureInfo.InvariantCulture));
                savedItem.SetAttribute("FilePath", file.GetAttribute("FilePath"));
                savedItem.SetAttribute("Hash", file.GetAttribute("Hash"));
                savedItem.SetAttribute("FileID", item.Id);
                savedItem.SetAttribute("Details", file.GetAttribute("Details"));
                savedItems.AppendChild(savedItem);
                saved.Add(item.Id);
            }
            notice["SavedFiles"] = saved;
            _store.Events.Enqueue(notice);
            context.Response.StatusCode = 200;
            context.Response.ContentType = "text/xml; charset=utf-8";
            await context.Response.WriteAsync(ack.OuterXml);
        }

        /// <summary>
        /// file.aspx, zone-signed: op=getex (a file's details) and op=download (a
        /// link to the content, good for ten minutes); op=content answers that link with the bytes.
        /// Errors come back as {"Error":true,...} with status 200, as the v1 API answers them.
        /// </summary>
        private async Task FilePage(HttpContext context, Dictionary<string, string> values, string op, byte[] body)
        {
            string id = values.GetValueOrDefault("id");
            if (op == "uploadpart" || op == "uploadfinish")
            {
                await ThreadedUpload(context, values, op, body);
                return;
            }
            if (op == "content")
            {
                string token = values.GetValueOrDefault("t");
                if (token == null || !_store.DownloadTokens.TryGetValue(token, out var link) || !string.Equals(link.ItemId, id, StringComparison.OrdinalIgnoreCase) || link.Expires < DateTime.UtcNow)
                {
                    await Text(context, "ERROR: invalid or expired link", HttpStatusCode.Forbidden);
                    return;
                }
                if (!_store.Items.TryGetValue(id, out StoredItem withContent) || withContent.Content == null)
                {
                    await Text(context, "ERROR: item not found", HttpStatusCode.NotFound);
                    return;
                }
                context.Response.ContentType = "application/octet-stream";
                context.Response.ContentLength = withContent.Content.LongLength;
                await context.Response.Body.WriteAsync(withContent.Content);
                return;
            }

            var (zone, error) = ZoneSignature.CheckRest(context, _store);
            if (zone == null)
            {
                await Http.Json(context, new { Error = true, ErrorMessage = error, ErrorCode = 401 }, 401);
                return;
            }
            if (op == "upload-threaded")
            {
                await StartThreadedUpload(context, values, zone);
                return;
            }
            StoredItem stored = id == null ? null : _store.Items.TryGetValue(id, out StoredItem byId) ? byId
                : _store.Items.Values.FirstOrDefault(i => string.Equals(i.Item.StreamID, id, StringComparison.OrdinalIgnoreCase));
            if (stored == null || stored.Item is not MeldaRix.Api.Models.File)
            {
                await Http.Json(context, new { Error = true, ErrorMessage = "Item not found", ErrorCode = 404 });
                return;
            }
            switch (op)
            {
                case "getex":
                    await Http.Json(context, new
                    {
                        Error = false,
                        ErrorMessage = (string)null,
                        ErrorCode = 0,
                        Value = new JObject
                        {
                            ["Id"] = stored.Item.Id,
                            ["Name"] = stored.Item.Name,
                            ["ParentId"] = stored.ParentId,
                            ["ZoneId"] = zone.Id,
                            ["Size"] = stored.Content?.LongLength ?? stored.Item.FileSizeBytes ?? 0,
                            ["MD5"] = stored.Content != null ? Convert.ToHexString(MD5.HashData(stored.Content)).ToLowerInvariant() : stored.Hash,
                            ["Description"] = stored.Item.Description ?? string.Empty
                        }
                    });
                    return;
                case "download":
                    if (stored.Content == null)
                    {
                        await Http.Json(context, new { Error = true, ErrorMessage = "The item has no content", ErrorCode = 404 });
                        return;
                    }
                    string token = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
                    _store.DownloadTokens[token] = (stored.Item.Id, DateTime.UtcNow.AddMinutes(10));
                    string url = $"{_downloadScheme ?? context.Request.Scheme}://{context.Request.Host}/rest/file.aspx?op=content&id={Uri.EscapeDataString(stored.Item.Id)}&t={token}";
                    await Http.Json(context, new { Error = false, ErrorMessage = (string)null, ErrorCode = 0, Value = url });
                    return;
            }
            await Http.Json(context, new { Error = true, ErrorMessage = "Unknown operation", ErrorCode = 400 });
        }

        private async Task Zone(HttpContext context, Dictionary<string, string> values, string op)
        {
            string id = values.GetValueOrDefault("id");
            ZoneRecord zone = id != null && _store.Zones.TryGetValue(id, out ZoneRecord z) ? z : null;
            switch (op)
            {
                case "create":
                    ZoneRecord created = _store.AddZone(Store.NewId("zo"), Convert.ToBase64String(System.Security.Cryptography.RandomNumberGenerator.GetBytes(32)), values.GetValueOrDefault("name"));
                    await Http.Json(context, new Dictionary<string, string> { ["id"] = created.Id, ["name"] = created.Name, ["secret"] = created.Secret });
                    return;
                case "list":
                    await Http.Json(context, _store.Zones.Values.Select(x => new Dictionary<string, string> { ["id"] = x.Id, ["name"] = x.Name }));
                    return;
            }
            if (zone == null)
            {
                await Text(context, "ERROR: zone not found", HttpStatusCode.NotFound);
                return;
            }
            switch (op)
            {
                case "get":
                    await V1Json(context, new Dictionary<string, string> { ["id"] = zone.Id, ["name"] = zone.Name, ["zonetype"] = zone.ZoneType });
                    return;
                case "getex":
                    await V1Json(context, new Dictionary<string, string> { ["id"] = zone.Id, ["name"] = zone.Name, ["secret"] = zone.Secret });
                    return;
                case "delete":
                    _store.Zones.TryRemove(zone.Id, out _);
                    await Text(context, "SUCCESS");
                    return;
            }
            await Text(context, "ERROR: unknown op", HttpStatusCode.BadRequest);
        }

        /// <summary>Storage centers are kept as the fields posted; get answers them back.</summary>
        private async Task StorageCenter(HttpContext context, Dictionary<string, string> values, string op)
        {
            string id = values.GetValueOrDefault("id");
            switch (op)
            {
                case "create":
                case "update":
                    id ??= Store.NewId("sc");
                    var record = _store.StorageCenters.GetOrAdd(id, _ => new Dictionary<string, string>());
                    foreach (var kv in values.Where(kv => kv.Key != "op" && kv.Key != "authid" && kv.Key != "fmt"))
                    {
                        record[kv.Key] = kv.Value;
                    }
                    record["id"] = id;
                    await Http.Json(context, record);
                    return;
                case "get":
                    if (id != null && _store.StorageCenters.TryGetValue(id, out var found))
                    {
                        await Http.Json(context, found);
                        return;
                    }
                    await Text(context, "ERROR: storage center not found", HttpStatusCode.NotFound);
                    return;
                case "delete":
                    await Text(context, id != null && _store.StorageCenters.TryRemove(id, out _) ? "SUCCESS" : "ERROR: storage center not found");
                    return;
            }
            await Text(context, "ERROR: unknown op", HttpStatusCode.BadRequest);
        }

        /// <summary>
        /// The file-cleanup list of a zone (id=filecleanup): op=list answers the entries inserted between
        /// start and end (ticks, at most top), op=clear removes them. Both need the v1 zone signature.
        /// </summary>
        private async Task Queue(HttpContext context, Dictionary<string, string> values, string op)
        {
            var (zone, error) = ZoneSignature.CheckRest(context, _store);
            if (zone == null)
            {
                await Http.Json(context, new { error = true, errorMessage = error, errorCode = 401 }, 401);
                return;
            }
            if (!string.Equals(values.GetValueOrDefault("id"), "filecleanup", StringComparison.OrdinalIgnoreCase))
            {
                await Http.Json(context, new { error = true, errorMessage = "Unknown queue", errorCode = 404 }, 404);
                return;
            }
            long start = long.TryParse(values.GetValueOrDefault("start"), out long s) ? s : 0;
            long end = long.TryParse(values.GetValueOrDefault("end"), out long e) ? e : long.MaxValue;
            int top = int.TryParse(values.GetValueOrDefault("top"), out int t) ? t : int.MaxValue;
            object answer;
            lock (_store.Cleanup)
            {
                var window = _store.Cleanup.Where(x => x.ZoneId == zone.Id && x.InsertDate >= start && x.InsertDate < end).OrderBy(x => x.InsertDate).ToList();
                if (op == "clear")
                {
                    _store.Cleanup.RemoveAll(window.Contains);
                    answer = new { error = false, value = window.Count };
                }
                else
                {
                    answer = new { error = false, value = window.Take(top).Select(x => new { InsertDate = x.InsertDate, Data = x.Data }).ToList() };
                }
            }
            await Http.Json(context, answer);
        }

        /// <summary>
        /// file.aspx op=upload-threaded (zone-signed): where to post the parts of a file (filename, filesize)
        /// for the folder pid, and where to finish. An unfinished upload of the same file into the same
        /// folder is resumed (CanResume, the index of the last part of the bytes received without a gap
        /// from the start, their size and MD5) unless startOver=true, which drops it.
        /// </summary>
        private async Task StartThreadedUpload(HttpContext context, Dictionary<string, string> values, ZoneRecord zone)
        {
            string parentId = _store.Resolve(values.GetValueOrDefault("pid"));
            string fileName = values.GetValueOrDefault("filename");
            if (!_store.Items.TryGetValue(parentId, out StoredItem parent) || parent.Item is not Folder || string.IsNullOrWhiteSpace(fileName)
                || !long.TryParse(values.GetValueOrDefault("filesize"), out long fileSize) || fileSize < 0)
            {
                await Http.Json(context, new { Error = true, ErrorMessage = "Invalid upload: folder, file name and size are required", ErrorCode = 400 });
                return;
            }
            bool startOver = string.Equals(values.GetValueOrDefault("startOver"), "true", StringComparison.OrdinalIgnoreCase);
            PartedUpload upload;
            lock (_store.PartedUploads)
            {
                upload = _store.PartedUploads.Values.FirstOrDefault(u => u.ZoneId == zone.Id && u.ParentId == parentId && u.FileName == fileName && u.FileSize == fileSize);
                if (upload != null && startOver)
                {
                    _store.PartedUploads.Remove(upload.Id);
                    upload = null;
                }
                if (upload == null)
                {
                    upload = new PartedUpload { Id = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant(), ZoneId = zone.Id, ParentId = parentId, FileName = fileName, FileSize = fileSize };
                    _store.PartedUploads[upload.Id] = upload;
                }
            }
            var (count, lastIndex, received) = upload.Leading();
            string baseUrl = $"{_downloadScheme ?? context.Request.Scheme}://{context.Request.Host}/rest/file.aspx";
            await V1Json(context, new
            {
                Uploadurl = $"{baseUrl}?op=uploadpart&id={upload.Id}",
                Finishurl = $"{baseUrl}?op=uploadfinish&id={upload.Id}",
                CanResume = count > 0,
                ResumeIndex = count > 0 ? lastIndex : 0,
                ResumeFileSize = received.LongLength,
                ResumeFileHash = count > 0 ? Convert.ToHexString(MD5.HashData(received)).ToLowerInvariant() : string.Empty
            });
        }

        /// <summary>
        /// The links op=upload-threaded hands out: op=uploadpart (POST, the part's bytes at index and
        /// byteOffset, checked against hash, the part's MD5, when given) and op=uploadfinish (GET: the parts
        /// must cover the file without a gap and match filehash, the whole file's MD5; the file is then
        /// stored in the folder).
        /// </summary>
        private async Task ThreadedUpload(HttpContext context, Dictionary<string, string> values, string op, byte[] body)
        {
            string uploadId = values.GetValueOrDefault("id");
            PartedUpload upload;
            lock (_store.PartedUploads)
            {
                upload = uploadId == null ? null : _store.PartedUploads.GetValueOrDefault(uploadId);
            }
            if (upload == null)
            {
                await Http.Json(context, new { Error = true, ErrorMessage = "Unknown upload", ErrorCode = 404 });
                return;
            }
            if (op == "uploadpart")
            {
                string hash = values.GetValueOrDefault("hash");
                if (!int.TryParse(values.GetValueOrDefault("index"), out int index) || !long.TryParse(values.GetValueOrDefault("byteOffset"), out long offset)
                    || offset < 0 || offset + body.LongLength > upload.FileSize)
                {
                    await Http.Json(context, new { Error = true, ErrorMessage = "Invalid part", ErrorCode = 400 });
                    return;
                }
                if (!string.IsNullOrEmpty(hash) && !string.Equals(hash, Convert.ToHexString(MD5.HashData(body)), StringComparison.OrdinalIgnoreCase))
                {
                    await Http.Json(context, new { Error = true, ErrorMessage = "The part does not match its hash", ErrorCode = 400 });
                    return;
                }
                lock (upload)
                {
                    upload.Parts[offset] = (index, body);
                }
                await Http.Json(context, new { Error = false, ErrorCode = 0 });
                return;
            }

            byte[] content = upload.Assemble();
            string md5 = content == null ? null : Convert.ToHexString(MD5.HashData(content)).ToLowerInvariant();
            string fileHash = values.GetValueOrDefault("filehash");
            if (content == null || (!string.IsNullOrEmpty(fileHash) && !string.Equals(fileHash, md5, StringComparison.OrdinalIgnoreCase)))
            {
                await Http.Json(context, new { Error = true, ErrorMessage = content == null ? "The parts do not cover the file" : "The file does not match its hash", ErrorCode = 400 });
                return;
            }
            lock (_store.PartedUploads)
            {
                _store.PartedUploads.Remove(upload.Id);
            }
            string name = upload.FileName;
            if (_store.ChildrenOf(upload.ParentId).Any(i => string.Equals(i.Item.Name, name, StringComparison.OrdinalIgnoreCase)))
            {
                name = Path.GetFileNameWithoutExtension(name) + " (1)" + Path.GetExtension(name);
            }
            var file = new MeldaRix.Api.Models.File { Id = Store.NewId("fi"), Name = name, FileName = name, FileSizeBytes = content.LongLength, CreationDate = DateTime.UtcNow, StreamID = Store.NewId("st"), VirusStatus = FileVirusStatus.NotScanned };
            _store.Items[file.Id] = new StoredItem { Item = file, ParentId = upload.ParentId, Content = content };
            await V1Json(context, new[] { new { file.Id, Name = name, ParentId = upload.ParentId, ZoneId = upload.ZoneId, Size = content.LongLength, MD5 = md5 } });
        }

        /// <summary>A v1 answer in its envelope: {"Error":false,"ErrorMessage":null,"ErrorCode":0,"Value":..}.</summary>
        private static Task V1Json(HttpContext context, object value)
        {
            return Http.Json(context, new { Error = false, ErrorMessage = (string)null, ErrorCode = 0, Value = value });
        }

        private static Task Text(HttpContext context, string text, HttpStatusCode status = HttpStatusCode.OK)
        {
            context.Response.StatusCode = (int)status;
            context.Response.ContentType = "text/plain";
            return context.Response.WriteAsync(text);
        }
    }
}
