/*
 * Static helpers through which connector requests reach SharePoint's client object model. Items
 * travel as ids: GetId and EncryptId encrypt a "webUrl?serverRelativeUrl?type" string, and
 * GetDecryptedPathById reverses it into url, relativeUrl and type, resolving %username% and
 * %userdomain%. Get uses those parts to load a web, folder or file. Each load checks the full URL
 * against the allowed paths and builds a ClientContext carrying the request's cached credentials,
 * if any. It then runs the query through Execute, which impersonates the caller when there are
 * none. Missing items come back as null, while changes are queued on a context and run in one
 * query.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Principal;
using System.Text.RegularExpressions;
using System.Web;
using MeldaRix.Api.Models;
using MeldaRix.Libraries.Logging;
using MeldaRix.Libraries.Security.Cryptography;
using MeldaRix.StorageCenter.Connector.Web.Shared;
using Microsoft.Extensions.Logging;
using Microsoft.SharePoint.Client;
using Microsoft.SharePoint.Client.Taxonomy;
using File = Microsoft.SharePoint.Client.File;
using Folder = Microsoft.SharePoint.Client.Folder;
using List = Microsoft.SharePoint.Client.List;
using User = MeldaRix.Api.Models.User;

namespace SharePointConnector.Util
{
    /// <summary>
    /// The connector's wrapper of SharePoint's client object model: item ids (encrypted "url?relativeUrl?type"
    /// strings), loading webs, folders, files, lists and list items, and the changes made to them.
    /// </summary>
    public class SharePointUtility
    {
        private const string VAR_USERNAME = "%username%";
        private const string VAR_USERDOMAIN = "%userdomain%";
        private static readonly ILogger<SharePointUtility> _logger = new SzcLogger<SharePointUtility>();
        /// <summary>
        /// Page segments that PurgeBlackListContentFromPath cuts from copied paths, tried in this
        /// order.
        /// </summary>
        private static readonly string[] BlackListedPathContent = { "/Forms/", "/_layouts/", "/SitePages/" };

        protected SharePointUtility() { }

        #region Ids

        public static void GetDecryptedPathById(string id, out string url, out string relativeUrl, out string type)
        {
            // The outputs begin as empty strings, so an id with fewer than three parts leaves the
            // rest empty rather than null. A web id from GetId is the URL alone, so it yields an
            // empty relativeUrl and type.
            url = relativeUrl = type = string.Empty;

            var encodedId = ConnectorUtils.DecodeId(id);
            var secureKey = SPOnPremise.GetEncryptionKey();
            string decryptedPath;
            try
            {
                decryptedPath = EncryptionService.Instance.DecryptFromBase64(encodedId, secureKey);
            }
            catch (Exception ex) when (ex is FormatException || ex is System.Security.Cryptography.CryptographicException || ex is ArgumentException)
            {
                // Bad encodings, wrong keys and bad arguments all become the same 404 as an empty
                // decrypted path.
                throw new ODataException(HttpStatusCode.NotFound, "File path could not be resolved.");
            }
            _logger.LogDebug($"SharePointUtility::GetDecryptedPathById: {id}");

            if (string.IsNullOrEmpty(decryptedPath))
            {
                throw new ODataException(HttpStatusCode.NotFound, "File path could not be resolved.");
            }

            // Variables are resolved before splitting, so they may sit in any part of the path.
            if (isVariablePath(decryptedPath))
            {
                decryptedPath = ResolveVariables(decryptedPath);
            }

            // Splits on '?': "U?/Docs/a.txt?file" gives url U, relativeUrl /Docs/a.txt and type
            // file.
            var urlParts = decryptedPath.Split('?');
            if (urlParts.Length > 0)
                url = urlParts[0];
            if (urlParts.Length > 1)
                relativeUrl = urlParts[1];
            if (urlParts.Length > 2)
                type = urlParts[2];

            // A web's id holds its server-relative URL: the web is addressed by the full URL alone.
            if (type == "web")
            {
                url = new Uri(url).GetLeftPart(UriPartial.Authority) + relativeUrl;
                relativeUrl = string.Empty;
            }
        }

        /// <summary>The encrypted id of a web (its URL), folder or file ("webUrl?serverRelativeUrl?type"), with the session's IV and salt when there is one.</summary>
        public static string GetId(ClientObject item)
        {
            // Null yields an empty id rather than an exception.
            if (item == null)
            {
                return string.Empty;
            }
            string webUrl = item.Context.Url;
            string plain;
            if (isWeb(item))
            {
                // A web's id is its URL alone (no path, no type): the site root that known roots and favorites key on.
                plain = webUrl;
            }
            else if (isFolder(item))
            {
                // Folder and file ids add the server-relative URL and a type tag.
                // GetDecryptedPathById splits these off, and Get uses the tag to pick the loader.
                plain = webUrl + "?" + ((Folder)item).ServerRelativeUrl + "?folder";
            }
            else
            {
                plain = webUrl + "?" + ((File)item).ServerRelativeUrl + "?file";
            }
            return EncryptId(plain);
        }

        internal static string EncryptId(string plain)
        {
            string encryptionKey = SPOnPremise.GetEncryptionKey();
            var session = HttpContext.Current?.Items["connectorSession"] as ConnectorSession;
            // Uses the extended encryption with the request's connector session values only when
            // both are set, otherwise the plain form. Either result is then encoded with
            // ConnectorUtils.EncodeId.
            string encrypted = session?.IV != null && session.S != null
                ? EncryptionService.Instance.EncryptToBase64Extended(plain, encryptionKey, session.IV, session.S)
                : EncryptionService.Instance.EncryptToBase64(plain, encryptionKey);
            return ConnectorUtils.EncodeId(encrypted);
        }

        public static bool isVariablePath(string path)
        {
            // Matching is case-insensitive, and a null or empty path never counts as a variable
            // path.
            return !string.IsNullOrEmpty(path) && (isUserNamePath(path) || isUserDomainPath(path));
        }

        public static bool isUserNamePath(string path)
        {
            return path.IndexOf(VAR_USERNAME, StringComparison.OrdinalIgnoreCase) > -1;
        }

        public static bool isUserDomainPath(string path)
        {
            return path.IndexOf(VAR_USERDOMAIN, StringComparison.OrdinalIgnoreCase) > -1;
        }

        /// <summary>%username% and %userdomain% become the caller's account name and domain (DOMAIN\user).</summary>
        private static string ResolveVariables(string path)
        {
            string loggedOnUser;
            using (Auth.Impersonate(null))
            {
                loggedOnUser = WindowsIdentity.GetCurrent().Name;
            }
            var parts = (loggedOnUser ?? string.Empty).Split('\\');
            string domain = parts.Length > 1 ? parts[0] : string.Empty;
            string user = parts.Length > 1 ? parts[1] : parts[0];

            if (isUserNamePath(path))
            {
                if (string.IsNullOrEmpty(user))
                    throw new ODataException(HttpStatusCode.NotFound, "%username% variable in path could not be resolved.");
                // The pattern has no regular-expression metacharacters, so it matches the literal
                // variable text in any case.
                path = Regex.Replace(path, VAR_USERNAME, user, RegexOptions.IgnoreCase);
            }
            if (isUserDomainPath(path))
            {
                if (string.IsNullOrEmpty(domain))
                    throw new ODataException(HttpStatusCode.NotFound, "%userdomain% variable in path could not be resolved.");
                path = Regex.Replace(path, VAR_USERDOMAIN, domain, RegexOptions.IgnoreCase);
            }
            return path;
        }

        #endregion

        #region Paths

        /// <summary>The full URL of a path on a site: a server-relative path joins the site's scheme and host, any other its URL.</summary>
        public static string GetCompleteUrl(string serverUrl, string relativeUrl)
        {
            if (string.IsNullOrEmpty(relativeUrl))
                return serverUrl;
            if (relativeUrl.StartsWith("/"))
                return new Uri(serverUrl).GetLeftPart(UriPartial.Authority) + relativeUrl;
            return AddPathTerminate(serverUrl) + relativeUrl;
        }

        public static string AddPathTerminate(string path)
        {
            if (path.EndsWith("/"))
                return path;
            return path + "/";
        }

        /// <summary>A path copied from SharePoint's pages ends at the library or folder: the page part (/Forms/..., /_layouts/..., /SitePages/...) goes.</summary>
        internal static string PurgeBlackListContentFromPath(string path)
        {
            if (string.IsNullOrEmpty(path))
                return path;
            // Each segment cuts the path at its first match, case-insensitively, so
            // /Docs/Forms/AllItems.aspx becomes /Docs, losing the segment's leading slash too.
            foreach (var content in BlackListedPathContent)
            {
                int index = path.IndexOf(content, StringComparison.OrdinalIgnoreCase);
                if (index > -1)
                {
                    path = path.Substring(0, index);
                }
            }
            return path;
        }

        /// <summary>File and folder names: none of SharePoint's forbidden characters, no leading or trailing period, no "..".</summary>
        public static bool IsValidSPFileOrFoldername(string name)
        {
            // Names like .git, a. or a..b are refused before any character check.
            if (string.IsNullOrEmpty(name) || name.StartsWith(".") || name.EndsWith(".") || name.Contains(".."))
            {
                return false;
            }
            char[] restrictedChars = { '~', '"', '#', '%', '&', '*', ':', '<', '>', '?', '/', '\\', '{', '|', '}' };
            // SharePoint's characters are joined with the platform's invalid file-name characters,
            // so both sets are refused.
            return name.IndexOfAny(restrictedChars.Concat(Path.GetInvalidFileNameChars()).ToArray()) == -1;
        }

        #endregion

        #region Loading

        /// <summary>The cached credentials of the caller's session (set by SetSessionCookie); none means the caller's Windows identity.</summary>
        public static NetworkCredential GetCredentialsFromCache()
        {
            // Null outside an HTTP request, or when the stored item is no NetworkCredential.
            return HttpContext.Current?.Items[Auth.CredentialsContextKey] as NetworkCredential;
        }

        private static ClientContext CreateContext(string url)
        {
            var ctx = new ClientContext(url);
            var credential = GetCredentialsFromCache();
            // Without cached credentials the context gets no explicit credentials, which sends
            // Execute down its impersonating path.
            if (credential != null)
            {
                ctx.Credentials = credential;
            }
            return ctx;
        }

        /// <summary>Runs the context's queued query: with cached credentials as they are, otherwise as the caller.</summary>
        internal static void Execute(ClientRuntimeContext ctx)
        {
            // The credentials check picks the path, so a context that was given credentials never
            // runs under impersonation.
            if (ctx.Credentials != null)
            {
                ctx.ExecuteQuery();
                return;
            }
            var impersonationContext = Auth.Impersonate(null);
            try
            {
                ctx.ExecuteQuery();
            }
            finally
            {
                // UnImpersonate runs in finally, even when the query throws.
                Auth.UnImpersonate(impersonationContext);
            }
        }

        /// <summary>
        /// The web, folder or file at <paramref name="relativeUrl"/> (server-relative) of the web at <paramref name="url"/>;
        /// null when there is none. The type ("web", "folder", "file") says which to look for; none tries a file, then a folder.
        /// A URL outside the allowed list is refused.
        /// </summary>
        public static ClientObject Get(string url, string relativeUrl, string type)
        {
            // No URL means nothing to load, which gives null rather than an error.
            if (string.IsNullOrEmpty(url))
            {
                return null;
            }
            // The check runs on the target's full URL (see GetCompleteUrl) before any context
            // exists, so a refused path makes no server call.
            if (!SPOnPremise.CheckIfPathAllowed(GetCompleteUrl(url, relativeUrl)))
            {
                throw new ODataException(HttpStatusCode.Forbidden, "Path not allowed.");
            }

            var ctx = CreateContext(url);
            // A web type, an empty path or "/" all load the web at url itself.
            if (type == "web" || string.IsNullOrEmpty(relativeUrl) || relativeUrl == "/")
            {
                ctx.Load(ctx.Web);
                return TryLoad(ctx, ctx.Web);
            }
            if (type == "folder")
            {
                return LoadFolder(ctx, relativeUrl);
            }
            if (type == "file")
            {
                return LoadFile(ctx, relativeUrl);
            }
            // Without a type, a file is tried first. Only when that yields null (404 or a request
            // failure) is a folder tried, costing a second round trip.
            return (ClientObject)LoadFile(ctx, relativeUrl) ?? LoadFolder(ctx, relativeUrl);
        }

        private static File LoadFile(ClientContext ctx, string relativeUrl)
        {
            // ListItemAllFields comes in the same query as the file, so callers can read its
            // columns without another round trip.
            var file = ctx.Web.GetFileByServerRelativeUrl(relativeUrl);
            ctx.Load(file);
            ctx.Load(file.ListItemAllFields);
            return TryLoad(ctx, file);
        }

        private static Folder LoadFolder(ClientContext ctx, string relativeUrl)
        {
            var folder = ctx.Web.GetFolderByServerRelativeUrl(relativeUrl);
            ctx.Load(folder);
            ctx.Load(folder.ListItemAllFields);
            return TryLoad(ctx, folder);
        }

        /// <summary>
        /// A server 404 or a client request failure becomes null, while any other server error
        /// propagates. On success the same object is returned, now populated.
        /// </summary>
        private static T TryLoad<T>(ClientRuntimeContext ctx, T item) where T : ClientObject
        {
            try
            {
                Execute(ctx);
                return item;
            }
            catch (ServerException ex) when (ex.ServerErrorCode == 404)
            {
                return null;
            }
            catch (ClientRequestException)
            {
                return null;
            }
        }

        public static ClientObject GetSharePointObject(string id)
        {
            GetDecryptedPathById(id, out var url, out var relativeUrl, out var type);
            return Get(url, relativeUrl, type);
        }

        /// <summary>The object at a full URL: the web is found by walking up the URL, the rest is server-relative.</summary>
        public static ClientObject GetEncryptedIdByPath(string path)
        {
            SearchUtility.GetRelativeUrl(path, out var serverUrl, out var relativeUrl);
            // The web's path without a trailing slash is joined with the unescaped rest, also
            // without a trailing slash. It is then loaded with no type, so a file is tried before
            // a folder.
            string serverRelative = new Uri(serverUrl).AbsolutePath.TrimEnd('/') + Uri.UnescapeDataString(relativeUrl ?? string.Empty).TrimEnd('/');
            var item = Get(serverUrl, serverRelative, null);
            if (item == null)
            {
                throw new ODataException(HttpStatusCode.NotFound, "The item that you requested could not be found in the system.");
            }
            return item;
        }

        /// <summary>The document library an item id points into (its list); null when there is none.</summary>
        public static List GetList(string id)
        {
            GetDecryptedPathById(id, out var url, out var relativeUrl, out var type);
            if (!SPOnPremise.CheckIfPathAllowed(GetCompleteUrl(url, relativeUrl)))
            {
                throw new ODataException(HttpStatusCode.Forbidden, "Path not allowed.");
            }
            // The same allowed-path check as Get runs first. The list is found by the item's
            // server-relative URL, or by "/" when the id has none, and loaded with its fields and
            // content types for the metadata methods.
            var ctx = CreateContext(url);
            var list = ctx.Web.GetList(string.IsNullOrEmpty(relativeUrl) ? "/" : relativeUrl);
            ctx.Load(list);
            ctx.Load(list.Fields);
            ctx.Load(list.ContentTypes);
            return TryLoad(ctx, list);
        }

        /// <summary>The list item of the file, or else the folder, at a server-relative URL; null when there is none.</summary>
        public static ListItem GetListItem(ClientContext ctx, string serverRelativeUrl)
        {
            var file = ctx.Web.GetFileByServerRelativeUrl(serverRelativeUrl);
            ctx.Load(file.ListItemAllFields);
            // The file's list item is tried first. On 404 or a request failure, the folder at the
            // same URL is tried on the same context.
            if (TryLoad(ctx, file.ListItemAllFields) != null)
            {
                return file.ListItemAllFields;
            }
            var folder = ctx.Web.GetFolderByServerRelativeUrl(serverRelativeUrl);
            ctx.Load(folder.ListItemAllFields);
            return TryLoad(ctx, folder.ListItemAllFields);
        }

        public static bool isFolder(ClientObject item)
        {
            return item is Folder;
        }

        public static bool isWeb(ClientObject item)
        {
            return item is Web;
        }

        /// <summary>Child items join the known root of their parent, so the client keeps its place under the root.</summary>
        public static KnownRootsContainer SetCookiesForV1Call(string parentid, ClientObject item, HttpRequestMessage request)
        {
            // The container comes from the request properties under knownRoots, is changed in
            // place, and is also returned.
            var roots = (KnownRootsContainer)request.Properties["knownRoots"];
            string id = GetId(item);
            // The item joins its parent's root only when it has an id, differs from the parent,
            // and its parent is a known root while it is not one yet. An existing root entry is
            // never replaced.
            if (!string.IsNullOrEmpty(id) && id != parentid && IsKnownRoot(roots, parentid) && !roots.ContainsKey(id))
            {
                roots.Add(id, roots[parentid]);
            }
            return roots;
        }

        /// <summary>Whether the container holds a root for this id; an id that is no encrypted item id (a user id) holds none.</summary>
        private static bool IsKnownRoot(KnownRootsContainer roots, string id)
        {
            // ContainsKey can throw for a key that does not decrypt. These failures are read as
            // "not a known root".
            try
            {
                return roots.ContainsKey(id);
            }
            catch (Exception ex) when (ex is FormatException || ex is MeldaRix.Libraries.Exceptions.EncryptionException || ex is ArgumentException)
            {
                return false;
            }
        }

        #endregion

        #region Changes

        public static Folder CreateFolder(ClientObject parentItem, string folderName)
        {
            var ctx = (ClientContext)parentItem.Context;
            // For a web, the new folder goes into the folder at the web's server-relative URL.
            var parent = isWeb(parentItem)
                ? ctx.Web.GetFolderByServerRelativeUrl(((Web)parentItem).ServerRelativeUrl)
                : (Folder)parentItem;
            var folder = parent.Folders.Add(folderName);
            ctx.Load(folder);
            ctx.Load(folder.ListItemAllFields);
            // The new folder and its list item are loaded in the same query that creates them.
            Execute(ctx);
            return folder;
        }

        /// <summary>Queues moving a folder (and what it holds) into the folder at <paramref name="absolutePath"/>; the caller runs the query.</summary>
        public static void MoveTo(ClientContext ctx, Folder folder, string absolutePath)
        {
            // The target is the destination plus the folder's own name, so /Docs/B/ and folder A
            // give /Docs/B/A. folder.Name must already be loaded.
            folder.MoveTo(absolutePath.TrimEnd('/') + "/" + folder.Name);
        }

        public static bool CheckInContent(string url, string relativeUrl, string comment, out string error)
        {
            // A null comment becomes empty, and the check-in is always a major version.
            return ChangeFile(url, relativeUrl, file => file.CheckIn(comment ?? string.Empty, CheckinType.MajorCheckIn), out error);
        }

        public static bool CheckOutContent(string url, string relativeUrl, out string error)
        {
            return ChangeFile(url, relativeUrl, file => file.CheckOut(), out error);
        }

        public static bool DiscardCheckOutContent(string url, string relativeUrl, out string error)
        {
            return ChangeFile(url, relativeUrl, file => file.UndoCheckOut(), out error);
        }

        /// <summary>
        /// Queues the change on a fresh context and runs it. Every exception, including a missing
        /// file, is logged and turned into false with its message in error, rather than thrown.
        /// </summary>
        private static bool ChangeFile(string url, string relativeUrl, Action<File> change, out string error)
        {
            error = null;
            try
            {
                var ctx = CreateContext(url);
                change(ctx.Web.GetFileByServerRelativeUrl(relativeUrl));
                Execute(ctx);
                return true;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "SharePointUtility::ChangeFile failed");
                error = ex.Message;
                return false;
            }
        }

        /// <summary>The user holding the file checked out; null when nobody does.</summary>
        public static User GetLockedByUser(string url, string relativeUrl, ODataContext referenceContext, string parentid)
        {
            var ctx = CreateContext(url);
            var file = LoadFile(ctx, relativeUrl);
            // LoadFile returns null for a missing file, which becomes 404 here. Unlike ToOData,
            // this method also fills Username from the login name.
            if (file == null)
            {
                throw new ODataException(HttpStatusCode.NotFound, "The item that you requested could not be found in the system.");
            }
            if (file.CheckOutType == CheckOutType.None || string.IsNullOrEmpty(file.LockedByUser.Email))
            {
                return null;
            }
            return new User(file.LockedByUser.Email, referenceContext)
            {
                Email = file.LockedByUser.Email,
                Username = file.LockedByUser.LoginName,
                FullName = file.LockedByUser.Title
            };
        }

        #endregion

        #region Metadata

        /// <summary>Managed metadata and content types came with SharePoint 2010 (server version 14).</summary>
        public static bool DoesSharePointVersionSupportMetadataTagging(ClientObject item)
        {
            var ctx = item.Context;
            // ServerVersion is filled only once a query has run on the context, so an unused
            // context first runs one that loads the web.
            if (ctx.ServerVersion == null)
            {
                var web = ((ClientContext)ctx).Web;
                ctx.Load(web);
                Execute(ctx);
            }
            // Version 14 or higher counts: 15 does, 12 does not, and a version still unknown
            // counts as unsupported.
            return ctx.ServerVersion != null && ctx.ServerVersion.Major >= 14;
        }

        /// <summary>The fields of the list's content type of that name; none when the list has no such content type.</summary>
        public static List<Field> GetAllPropertiesForGivenList(List list, string contentTypeName)
        {
            // The content type name is matched case-insensitively, and hidden fields are left out.
            var contentType = list.ContentTypes.FirstOrDefault(c => string.Equals(c.Name, contentTypeName, StringComparison.OrdinalIgnoreCase));
            return contentType == null ? new List<Field>() : contentType.Fields.Where(f => !f.Hidden).ToList();
        }

        public static IEnumerable<ContentType> GetContentTypesForGivenList(List list)
        {
            return list.ContentTypes.ToList();
        }

        public static Field GetFieldObjectForColumn(List list, string propertyName)
        {
            // The internal name is matched exactly first, then the title case-insensitively, so a
            // title equal to another column's internal name resolves to that other column.
            return list.Fields.FirstOrDefault(f => f.InternalName == propertyName)
                ?? list.Fields.FirstOrDefault(f => string.Equals(f.Title, propertyName, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>The values a column offers: a choice column's choices, a managed-metadata column's terms; none for other columns.</summary>
        public static IEnumerable<string> GetAllValuesForGivenField(ClientContext ctx, Field field)
        {
            if (field is TaxonomyField taxonomyField)
            {
                return GetTerms(ctx, taxonomyField).Select(term => term.Name).ToList();
            }
            // FieldChoice derives from FieldMultiChoice in the client model, so single- and
            // multi-choice columns both return their choices.
            if (field is FieldMultiChoice choice)
            {
                return choice.Choices;
            }
            return Enumerable.Empty<string>();
        }

        private static List<Term> GetTerms(ClientRuntimeContext ctx, TaxonomyField field)
        {
            // Reads the field's term set from the site collection's default term store and loads
            // all its terms in one query.
            var termSet = TaxonomySession.GetTaxonomySession(ctx).GetDefaultSiteCollectionTermStore().GetTermSet(field.TermSetId);
            ctx.Load(termSet.Terms);
            Execute(ctx);
            return termSet.Terms.ToList();
        }

        public static TaxonomyFieldValue GetTaxonomyFieldValueForGuid(ClientRuntimeContext ctx, TaxonomyField field, string termGuid)
        {
            // new Guid throws FormatException for a string that is no GUID, before any query runs.
            var term = TaxonomySession.GetTaxonomySession(ctx).GetTerm(new Guid(termGuid));
            ctx.Load(term);
            Execute(ctx);
            return new TaxonomyFieldValue { Label = term.Name, TermGuid = term.Id.ToString(), WssId = -1 };
        }

        /// <summary>
        /// Sets the item's columns by name (internal name or title): managed-metadata columns take term labels
        /// (comma-separated when the column takes several), multi-choice columns comma-separated choices.
        /// </summary>
        public static void AddOrUpdateTag(ClientContext ctx, ListItem item, Dictionary<string, string> tags)
        {
            if (item == null)
            {
                throw new ODataException(HttpStatusCode.NotFound, "The item that you requested could not be found in the system.");
            }
            // The list is found from the item's FileRef, so that field must already be loaded on
            // the item.
            var list = ctx.Web.GetList((string)item["FileRef"]);
            ctx.Load(list);
            ctx.Load(list.Fields);
            Execute(ctx);

            foreach (var tag in tags)
            {
                // The first unknown column or term throws before item.Update is queued; the tags
                // are handled in dictionary order.
                var field = GetFieldObjectForColumn(list, tag.Key);
                if (field == null)
                {
                    throw new ODataException(HttpStatusCode.BadRequest, $"The given column {tag.Key} cannot be found.");
                }
                if (field is TaxonomyField taxonomyField)
                {
                    var terms = GetTerms(ctx, taxonomyField);
                    // Labels are split on commas, with empty entries dropped, then trimmed and
                    // matched case-insensitively to term names, so "Red, Blue" gives two values.
                    var values = (tag.Value ?? string.Empty).Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(label =>
                    {
                        var term = terms.FirstOrDefault(t => string.Equals(t.Name, label.Trim(), StringComparison.OrdinalIgnoreCase));
                        if (term == null)
                        {
                            throw new ODataException(HttpStatusCode.BadRequest, $"The term {label.Trim()} is not in the term set of {tag.Key}.");
                        }
                        return new TaxonomyFieldValue { Label = term.Name, TermGuid = term.Id.ToString(), WssId = -1 };
                    }).ToList();
                    if (taxonomyField.AllowMultipleValues)
                    {
                        // Several values are written as label|guid pairs joined by ';', such as
                        // Red|g1;Blue|g2.
                        taxonomyField.SetFieldValueByValueCollection(item, new TaxonomyFieldValueCollection(ctx,
                            string.Join(";", values.Select(v => v.Label + "|" + v.TermGuid)), taxonomyField));
                    }
                    else
                    {
                        // A single-value column takes only the first label, and an empty value
                        // passes null.
                        taxonomyField.SetFieldValueByValue(item, values.FirstOrDefault());
                    }
                }
                else if (field is FieldMultiChoice && !(field is FieldChoice))
                {
                    item[field.InternalName] = (tag.Value ?? string.Empty).Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(v => v.Trim()).ToArray();
                }
                else
                {
                    // Every other column, single choice included, gets the raw string.
                    item[field.InternalName] = tag.Value;
                }
            }
            // One Update and one query save all the columns together.
            item.Update();
            Execute(ctx);
        }

        #endregion
    }
}
