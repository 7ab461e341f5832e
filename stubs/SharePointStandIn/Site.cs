// Stand-in for a SharePoint site: a site (one web) held in a folder on disk. Each top-level folder is a document
// library; list-item fields, check-outs and the term store live in <root>/_standin/ (state.json, lists.json); recycled
// items go to <root>/_standin/recycle/.
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json.Linq;

namespace SharePointStandIn
{
    public sealed class SiteException : Exception
    {
        public SiteException(int status, string message) : base(message)
        {
            Status = status;
        }

        public int Status { get; }
    }

    public sealed class Site
    {
        public const string StateFolder = "_standin";
        private readonly object sync = new object();
        private readonly string root;
        private readonly string title;
        private readonly JObject state;

        public Site(string root, string title)
        {
            this.root = Path.GetFullPath(root);
            this.title = title;
            Directory.CreateDirectory(Path.Combine(this.root, StateFolder, "recycle"));
            var file = Path.Combine(this.root, StateFolder, "state.json");
            state = System.IO.File.Exists(file) ? JObject.Parse(System.IO.File.ReadAllText(file)) : new JObject { ["items"] = new JObject() };
        }

        public object Sync => sync;

        public JObject Web() => new JObject
        {
            ["kind"] = "web",
            ["title"] = title,
            ["serverRelativeUrl"] = "/",
            ["created"] = Directory.GetCreationTimeUtc(root),
            ["lastItemModifiedDate"] = Directory.GetLastWriteTimeUtc(root),
            ["uIVersion"] = "15",
        };

        /// <summary>The disk path of a server-relative URL; the state folder and anything above the root are refused.</summary>
        public string DiskPath(string url)
        {
            var relative = Uri.UnescapeDataString(url ?? "/").Replace('\\', '/').Trim('/');
            var full = Path.GetFullPath(Path.Combine(root, relative));
            if (!(full + "/").StartsWith(root + "/", StringComparison.Ordinal) || relative.Split('/')[0] == StateFolder)
            {
                throw new SiteException(404, "File Not Found.");
            }
            return full;
        }

        public static string Normalize(string url) => "/" + Uri.UnescapeDataString(url ?? "/").Replace('\\', '/').Trim('/');

        public JObject Object(string url, string kind = null)
        {
            url = Normalize(url);
            var path = DiskPath(url);
            bool isFile = System.IO.File.Exists(path), isFolder = Directory.Exists(path);
            if ((!isFile && !isFolder) || (kind == "file" && !isFile) || (kind == "folder" && !isFolder))
            {
                throw new SiteException(404, "File Not Found.");
            }
            var item = Item(url);
            var data = new JObject
            {
                ["kind"] = isFile ? "file" : "folder",
                ["name"] = url == "/" ? string.Empty : Path.GetFileName(path),
                ["serverRelativeUrl"] = url,
                ["parentUrl"] = Normalize(url.Substring(0, url.LastIndexOf('/') + 1)),
                ["timeCreated"] = isFile ? System.IO.File.GetCreationTimeUtc(path) : Directory.GetCreationTimeUtc(path),
                ["timeLastModified"] = isFile ? System.IO.File.GetLastWriteTimeUtc(path) : Directory.GetLastWriteTimeUtc(path),
                ["author"] = UserJson(item.Value<string>("author") ?? "system@sharepoint.example"),
            };
            var fields = item["fields"] is JObject stored ? (JObject)stored.DeepClone() : new JObject();
            fields["FileLeafRef"] = data["name"];
            fields["FileRef"] = url;
            fields["FSObjType"] = isFile ? 0 : 1;
            fields["Modified"] = data["timeLastModified"];
            fields["Created"] = data["timeCreated"];
            fields["ID"] = IdOf(url);
            if (isFile)
            {
                long length = new FileInfo(path).Length;
                data["length"] = length;
                fields["File_x0020_Size"] = length.ToString();
                string owner = item.Value<string>("checkedOutBy");
                data["checkOutType"] = owner == null ? 2 : 0;
                data["checkInComment"] = item.Value<string>("checkInComment") ?? string.Empty;
                data["lockedByUser"] = owner == null ? null : UserJson(owner);
                fields["CheckoutUser"] = owner;
            }
            else
            {
                data["itemCount"] = Directory.EnumerateFileSystemEntries(path).Count(e => Path.GetFileName(e) != StateFolder);
            }
            data["fields"] = fields;
            return data;
        }

        public JArray Children(string url, string kind)
        {
            url = Normalize(url);
            var path = DiskPath(url);
            if (!Directory.Exists(path))
            {
                throw new SiteException(404, "File Not Found.");
            }
            var entries = kind == "file" ? Directory.EnumerateFiles(path) : Directory.EnumerateDirectories(path);
            return new JArray(entries.Select(Path.GetFileName).Where(n => !(url == "/" && n == StateFolder)).OrderBy(n => n, StringComparer.OrdinalIgnoreCase)
                .Select(n => Object(url.TrimEnd('/') + "/" + n)));
        }

        public JObject CreateFolder(string url)
        {
            var path = DiskPath(url);
            if (!Directory.Exists(Path.GetDirectoryName(path)))
            {
                throw new SiteException(404, "File Not Found.");
            }
            Directory.CreateDirectory(path);
            return Object(url, "folder");
        }

        public JObject Move(string url, string to, bool overwrite, string user)
        {
            url = Normalize(url);
            to = Normalize(to);
            var from = DiskPath(url);
            var target = DiskPath(to);
            CheckNotLockedByOther(url, user);
            if (System.IO.File.Exists(from))
            {
                if (System.IO.File.Exists(target) && !overwrite)
                {
                    throw new SiteException(409, "A file with the name " + to + " already exists.");
                }
                System.IO.File.Move(from, target, overwrite);
            }
            else if (Directory.Exists(from))
            {
                if (Directory.Exists(target) || System.IO.File.Exists(target))
                {
                    throw new SiteException(409, "A file or folder with the name " + to + " already exists.");
                }
                Directory.Move(from, target);
            }
            else
            {
                throw new SiteException(404, "File Not Found.");
            }
            MoveState(url, to);
            return Object(to);
        }

        public string Recycle(string url, string user)
        {
            url = Normalize(url);
            var path = DiskPath(url);
            CheckNotLockedByOther(url, user);
            var id = Guid.NewGuid().ToString();
            var bin = Path.Combine(root, StateFolder, "recycle", id);
            Directory.CreateDirectory(bin);
            if (System.IO.File.Exists(path))
            {
                System.IO.File.Move(path, Path.Combine(bin, Path.GetFileName(path)));
            }
            else if (Directory.Exists(path) && url != "/")
            {
                Directory.Move(path, Path.Combine(bin, Path.GetFileName(path)));
            }
            else
            {
                throw new SiteException(404, "File Not Found.");
            }
            MoveState(url, "/" + StateFolder + "/recycle/" + id + "/" + Path.GetFileName(path));
            return id;
        }

        public void CheckOut(string url, string user)
        {
            var item = Item(Normalize(url), create: true);
            Object(url, "file");
            string owner = item.Value<string>("checkedOutBy");
            if (owner != null)
            {
                throw new SiteException(423, "The file \"" + Normalize(url) + "\" is checked out for editing by " + owner + ".");
            }
            item["checkedOutBy"] = user;
            Save();
        }

        public void CheckIn(string url, string comment, string user, bool discard)
        {
            var item = Item(Normalize(url), create: true);
            Object(url, "file");
            string owner = item.Value<string>("checkedOutBy");
            if (owner == null)
            {
                throw new SiteException(400, "The file \"" + Normalize(url) + "\" is not checked out.");
            }
            if (!string.Equals(owner, user, StringComparison.OrdinalIgnoreCase))
            {
                throw new SiteException(423, "The file \"" + Normalize(url) + "\" is checked out for editing by " + owner + ".");
            }
            item.Remove("checkedOutBy");
            if (!discard)
            {
                item["checkInComment"] = comment ?? string.Empty;
            }
            Save();
        }

        /// <summary>Sets list-item fields; FileLeafRef renames the file or folder in its folder.</summary>
        public JObject Update(string url, JObject values, string user)
        {
            url = Normalize(url);
            Object(url);
            if (values["FileLeafRef"] is JToken leaf)
            {
                values.Remove("FileLeafRef");
                string name = (string)leaf;
                if (string.IsNullOrEmpty(name) || name.IndexOfAny(new[] { '/', '\\' }) >= 0)
                {
                    throw new SiteException(400, "The file or folder name contains characters that are not permitted.");
                }
                string to = url.Substring(0, url.LastIndexOf('/') + 1) + name;
                if (to != url)
                {
                    Move(url, to, false, user);
                    url = to;
                }
            }
            if (values.Count > 0)
            {
                var schema = List(url);
                var item = Item(url, create: true);
                var fields = item["fields"] as JObject ?? (JObject)(item["fields"] = new JObject());
                foreach (var property in values.Properties())
                {
                    var field = ((JArray)schema["fields"]).FirstOrDefault(f => (string)f["internalName"] == property.Name);
                    if (field == null || (bool?)field["readOnlyField"] == true)
                    {
                        throw new SiteException(400, "Column '" + property.Name + "' does not exist or cannot be set.");
                    }
                    fields[property.Name] = property.Value;
                }
                Save();
            }
            return Object(url);
        }

        /// <summary>The document library holding <paramref name="url"/> (its first folder): columns, content types.</summary>
        public JObject List(string url)
        {
            var top = Normalize(url).Trim('/').Split('/')[0];
            if (string.IsNullOrEmpty(top) || !Directory.Exists(DiskPath("/" + top)))
            {
                throw new SiteException(404, "List does not exist.");
            }
            var lists = Lists();
            var own = lists[top] as JObject ?? new JObject();
            var fields = new JArray
            {
                Field("Title", "Title", 2, "Text"),
                Field("FileLeafRef", "Name", 18, "File", required: true),
                Field("FileRef", "URL Path", 7, "Lookup", hidden: true, readOnly: true),
                Field("File_x0020_Size", "File Size", 7, "Lookup", hidden: true, readOnly: true),
                Field("Modified", "Modified", 4, "DateTime", readOnly: true),
                Field("Created", "Created", 4, "DateTime", readOnly: true),
                Field("ContentType", "Content Type", 12, "Computed"),
            };
            foreach (var field in (own["fields"] as JArray) ?? new JArray())
            {
                fields.Add(field.DeepClone());
            }
            var contentTypes = own["contentTypes"] as JArray ?? new JArray
            {
                new JObject { ["name"] = "Document", ["id"] = "0x0101", ["fields"] = new JArray(fields.Select(f => (string)f["internalName"])) },
                new JObject { ["name"] = "Folder", ["id"] = "0x0120", ["fields"] = new JArray("Title", "FileLeafRef") },
            };
            return new JObject
            {
                ["title"] = top,
                ["id"] = GuidOf(top),
                ["rootFolder"] = "/" + top,
                ["fields"] = fields,
                ["contentTypes"] = contentTypes,
            };
        }

        /// <summary>The terms of a term set in the term store (lists.json "terms", each with its "termSetId").</summary>
        public JArray Terms(string termSetId)
        {
            return new JArray((Lists()["terms"] as JArray ?? new JArray())
                .Where(t => string.Equals((string)t["termSetId"], termSetId, StringComparison.OrdinalIgnoreCase))
                .Select(t => new JObject { ["id"] = t["id"], ["name"] = t["label"] }));
        }

        public JObject Term(string id)
        {
            var term = (Lists()["terms"] as JArray ?? new JArray()).FirstOrDefault(t => string.Equals((string)t["id"], id, StringComparison.OrdinalIgnoreCase));
            if (term == null)
            {
                throw new SiteException(404, "Term not found.");
            }
            return new JObject { ["id"] = term["id"], ["name"] = term["label"] };
        }

        public void Write(string url, Stream content, bool overwrite, string user)
        {
            url = Normalize(url);
            var path = DiskPath(url);
            if (!Directory.Exists(Path.GetDirectoryName(path)))
            {
                throw new SiteException(404, "File Not Found.");
            }
            if (System.IO.File.Exists(path) && !overwrite)
            {
                throw new SiteException(409, "A file with the name " + url + " already exists.");
            }
            CheckNotLockedByOther(url, user);
            using (var file = System.IO.File.Create(path))
            {
                content.CopyTo(file);
            }
            Item(url, create: true)["author"] ??= user;
            Save();
        }

        public IEnumerable<(string Url, bool IsFile)> All()
        {
            foreach (var entry in Directory.EnumerateFileSystemEntries(root, "*", SearchOption.AllDirectories))
            {
                var url = "/" + Path.GetRelativePath(root, entry).Replace('\\', '/');
                if (url.StartsWith("/" + StateFolder + "/", StringComparison.Ordinal) || url == "/" + StateFolder)
                {
                    continue;
                }
                yield return (url, System.IO.File.Exists(entry));
            }
        }

        /// <summary>
        /// The id is the email's string hash code taken mod 1000; .NET randomizes string hash codes
        /// in each process, so the same user gets another id on the next run and two users can
        /// share one, whereas SharePoint's site-user ids stay fixed for a site.
        /// </summary>
        public static JObject UserJson(string email) => new JObject
        {
            ["email"] = email,
            ["title"] = email.Split('@')[0],
            ["loginName"] = "i:0#.w|" + email.Split('@')[0],
            ["id"] = Math.Abs(email.GetHashCode() % 1000),
        };

        private JObject Lists()
        {
            var file = Path.Combine(root, StateFolder, "lists.json");
            return System.IO.File.Exists(file) ? JObject.Parse(System.IO.File.ReadAllText(file)) : new JObject();
        }

        private static JObject Field(string name, string title, int kind, string type, bool required = false, bool hidden = false, bool readOnly = false) => new JObject
        {
            ["internalName"] = name,
            ["title"] = title,
            ["fieldTypeKind"] = kind,
            ["typeAsString"] = type,
            ["required"] = required,
            ["hidden"] = hidden,
            ["readOnlyField"] = readOnly,
        };

        private void CheckNotLockedByOther(string url, string user)
        {
            string owner = Item(url).Value<string>("checkedOutBy");
            if (owner != null && !string.Equals(owner, user, StringComparison.OrdinalIgnoreCase))
            {
                throw new SiteException(423, "The file \"" + url + "\" is checked out for editing by " + owner + ".");
            }
        }

        private JObject Item(string url, bool create = false)
        {
            var items = (JObject)state["items"];
            if (items[url] is JObject item)
            {
                return item;
            }
            item = new JObject();
            if (create)
            {
                items[url] = item;
            }
            return item;
        }

        private void MoveState(string from, string to)
        {
            var items = (JObject)state["items"];
            foreach (var property in items.Properties().ToList())
            {
                if (property.Name == from || property.Name.StartsWith(from + "/", StringComparison.Ordinal))
                {
                    property.Remove();
                    items[to + property.Name.Substring(from.Length)] = property.Value;
                }
            }
            Save();
        }

        private void Save()
        {
            System.IO.File.WriteAllText(Path.Combine(root, StateFolder, "state.json"), state.ToString());
        }

        /// <summary>
        /// The item ID is the MD5 of the URL folded into 1..100000, so renaming or moving an item
        /// changes its ID and two URLs can get the same one; SharePoint numbers list items in
        /// sequence within a list and keeps an item's ID when it is renamed.
        /// </summary>
        private static int IdOf(string url) => Math.Abs(BitConverter.ToInt32(MD5.HashData(Encoding.UTF8.GetBytes(url)), 0) % 100000) + 1;

        /// <summary>
        /// The list id comes from the MD5 of the library's folder name, so a library deleted and
        /// made again under the same name gets the same id; SharePoint gives every new list a new
        /// GUID.
        /// </summary>
        private static string GuidOf(string text) => new Guid(MD5.HashData(Encoding.UTF8.GetBytes(text))).ToString();
    }
}
