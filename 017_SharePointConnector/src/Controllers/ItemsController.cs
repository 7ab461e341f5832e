/*
 * Exposes SharePoint sites, folders and files as Item resources through Web API actions. Most
 * actions begin the same way: SharePointUtility.GetDecryptedPathById turns an opaque id into a
 * site URL, a server-relative path and a type string, and SharePointUtility.Get fetches the
 * SharePoint client object at that location. That object is then passed to ss.ToOData to build the
 * returned model, and SetCookiesForV1Call runs first wherever a KnownRootsContainer is needed.
 * Folder creation, rename, delete, download, and searches made without cached credentials run
 * their SharePoint calls inside an Auth.Impersonate / Auth.UnImpersonate pair on the same thread.
 * Rename, delete, download and the check-in/check-out actions then publish an event through
 * eventHandler, and a failure there is only logged as a warning. The remaining operations always
 * answer 501.
 */
using AutoMapper;
using SharePointConnector.Mappers;
using SharePointConnector.Util;
using Microsoft.Extensions.Logging;
using Microsoft.SharePoint.Client;
using Microsoft.SharePoint.Client.Taxonomy;
using MeldaRix.Api.Client;
using MeldaRix.StorageCenter.Connector.Web.Shared.EventAnalytics;
using MeldaRix.Api.Models;
using MeldaRix.Libraries.Common.Extensions;
using MeldaRix.Libraries.StorageCenter;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using System.Web;
using System.Web.Http;
using System.Web.Http.Results;
using System.Data;
using System.Security.Principal;
using System.Net.Http.Formatting;
using MeldaRix.Libraries.Security.Cryptography;
using MeldaRix.StorageCenter.Connector.Web.Shared;
using SharePointConnector.SearchWebServiceProxy;
using MeldaRix.Libraries.Logging;
using Folder = MeldaRix.Api.Models.Folder;
using User = MeldaRix.Api.Models.User;

namespace SharePointConnector.Controllers
{
    // Enable Write Security.
    [CustomAuthorize]
    // Prevent Agent from attaching Session Cookie
    [SetSessionCookie(false)]
    public class ItemsController : ApiController
    {
        // Cached serializer.
        protected SharePointSerializer ss = SharePointSerializer.GetInstance();
        /// <summary>
        /// One handler per controller instance; it publishes the update, delete, download and lock
        /// events raised by the write and download actions below.
        /// </summary>
        protected ConnectorEventHandler eventHandler = new ConnectorEventHandler();
        /// <summary>
        /// Passed with every event this controller publishes, so each event is tagged with this
        /// connector's kind.
        /// </summary>
        protected string connectorType = "SP";
        /// <summary>
        /// Converts the API-model Item produced by ss.ToOData into the client-model Item that every
        /// eventHandler publish call takes.
        /// </summary>
        private readonly IMapper mapper = SFClientModelMapper.GetMapper();
        /// <summary>
        /// Used for the session-size debug lines in the searches, critical errors from the
        /// searches, and warnings when event publishing fails.
        /// </summary>
        private readonly ILogger<ItemsController> _logger = new SzcLogger<ItemsController>();

        // GET api/<controller>: No GET on /Items
        [ReadEnabled]
        public Item Get()
        {
            // The bare collection cannot be listed; callers must address an item by id, so this
            // always answers 501.
            throw new ODataException(HttpStatusCode.NotImplemented, "Get not implemented.");
        }

        // GET api/<controller>/id: Get(id) is the most common (valid) call.
        [ReadEnabled]
        public Item Get(string id, bool setRoot = false)
        {
            // These locals receive GetDecryptedPathById's outputs: the site URL, the
            // server-relative path and an item kind, where "file" is the only kind the code below
            // compares against.
            string url = string.Empty, relativeUrl = string.Empty, type = string.Empty;
            SharePointUtility.GetDecryptedPathById(id, out url, out relativeUrl, out type);
            var sfFeed = SharePointUtility.Get(url, relativeUrl, type);
            Item item;

            // A null result means nothing exists at the decoded location, so a 404 is raised
            // before any cookie or conversion work.
            if (sfFeed == null)
                throw new ODataException(HttpStatusCode.NotFound, "The item that you requested could not be found in the system.");

            // The KnownRootsContainer returned here is handed to ToOData, so this call has to come
            // before the conversion.
            KnownRootsContainer knownRootsById = SharePointUtility.SetCookiesForV1Call(id, sfFeed, Request);
	        item = ss.ToOData(sfFeed, knownRootsById, id: id);
            if (setRoot)
            {
                // With setRoot, a reference is built whose root path is "/", whose child is this
                // item and whose parent link is the current request URI.
                RemoteReference reference = new RemoteReference { ItemIdPath = "/", ChildItemId = item.Id, SymbolicLinkId = "", SymbolicLinkParent = Request.RequestUri };
                // The cookie is named "sfroot" plus the item id, is secure, expires one day from
                // now and is scoped to the application path. It is only placed in
                // Request.Properties under "rootCookie"; this method never adds it to the response
                // itself.
                Request.Properties["rootCookie"] = new HttpCookie("sfroot" + item.Id, reference.Encode(false)) { Secure = true, Expires = DateTime.Now.AddDays(1), Path = System.Web.HttpContext.Current.Request.ApplicationPath };
            }
            return item;
        }

        /// <summary>
        /// Keyword search below a folder through SharePoint's search.asmx web service, returning at
        /// most maxResults hits after skipping skip, which default to 50 and 0 and go straight into
        /// the query XML.
        /// </summary>
        [ReadEnabled]
        public SearchResults Search(string parentid, string query, int maxResults = 50, int skip = 0)
        {
            string url = string.Empty, relativeUrl = string.Empty, type = string.Empty;
            WindowsImpersonationContext impersonationContext = null;
            SearchResults searchResult = new SearchResults();
            ODataFeed<SearchResult> searchResults = new ODataFeed<SearchResult>();
            // The session object must already be in Request.Properties. If the key is missing, the
            // dictionary indexer throws before the try block starts, so that error is not turned
            // into an ODataException.
            var connectorSession = (ConnectorSession)Request.Properties["connectorSession"];
            // Only the byte lengths of IV and S are logged, and the null-conditional operators
            // make a missing session log an empty value instead of throwing.
            _logger.LogDebug($"{nameof(Search)}:: connectorSession.IV={connectorSession?.IV?.Length} bytes");
            _logger.LogDebug($"{nameof(Search)}:: connectorSession.S={connectorSession?.S?.Length} bytes");
            try
            {
                SharePointUtility.GetDecryptedPathById(parentid, out url, out relativeUrl, out type);
                string queryRelativeUrl = string.Empty;

                // A cached NetworkCredential is given to the proxy explicitly. Without one, the
                // thread is impersonated and the proxy uses default credentials, so the search
                // runs as the impersonated Windows identity.
                NetworkCredential credential = SharePointUtility.GetCredentialsFromCache();
                QueryService srv = new QueryService();

                if (credential != null)
                {
                    srv.UseDefaultCredentials = false;
                    srv.Credentials = credential;
                }
                else
                {
                    impersonationContext = Auth.Impersonate(null);
                    srv.UseDefaultCredentials = true;
                }

                string spUrl = "", relUrl = "";

                SearchUtility.GetRelativeUrl(url, out relUrl, out spUrl);
                spUrl = spUrl == "/" ? string.Empty : spUrl;
                queryRelativeUrl = relUrl + spUrl + relativeUrl;

                // The web service endpoint sits under relUrl, the same base used to build the
                // search scope above.
                srv.Url = relUrl + "/_vti_bin/search.asmx";
                string queryXML = SearchUtility.GetSearchQueryXMLString(query, queryRelativeUrl, maxResults, skip);
                // QueryEx is the first network call and returns the raw result table as a DataSet.
                DataSet result = srv.QueryEx(queryXML);
                ODataContext context = new ODataContext(System.Web.HttpContext.Current.Request.Url, "Search");

                bool isPartialResult;
                // Turns the DataSet rows into a SearchResult feed tied to parentid and the
                // session. It also reports through the out flag whether the result set is partial,
                // which is copied onto the response.
                searchResults = SearchUtility.GetSearchQueryResults(parentid, relUrl, context, result, connectorSession, out isPartialResult);
                searchResult.PartialResults = isPartialResult;
                searchResult.Results = searchResults.Feed;
            }
            catch (Exception ex)
            {
                // The status is detected by the text "401" appearing in the exception message.
                // Such errors become 401 responses; every other error is logged as critical and
                // becomes a 500. Both keep the original message.
                if (ex.Message.Contains("401"))
                {
                    if (impersonationContext != null)
                    {
                        Auth.UnImpersonate(impersonationContext);
                    }
                    impersonationContext = Auth.Impersonate(null);

                    throw new ODataException(HttpStatusCode.Unauthorized, ex.Message);
                }
                
                _logger.LogCritical(ex, "An error occurred");
                throw new ODataException(HttpStatusCode.InternalServerError, ex.Message);
            }
            finally
            {
                // Runs on every exit path, including the rethrows above, and ends the
                // impersonation whenever a context was started.
                if (impersonationContext != null)
                {
                    Auth.UnImpersonate(impersonationContext);
                }
            }

            return searchResult;
        }

        /// <summary>
        /// Rejects a null body with 400, then converts the simple query into a full SearchQuery and
        /// reuses AdvancedSearch, so validation, sorting and error mapping are shared.
        /// </summary>
        [ReadEnabled]
        public AdvancedSearchResults AdvancedSimpleSearch(SimpleSearchQuery simpleSearchQuery)
        {
            if (simpleSearchQuery == null)
            {
                throw new ODataException(HttpStatusCode.BadRequest, "A Simple Search query object must be specified");
            }
            SearchQuery searchQuery = simpleSearchQuery.ToSearchQuery();
            return AdvancedSearch(searchQuery);
        }
        [ReadEnabled]
        public AdvancedSearchResults AdvancedSearch(SearchQuery searchQuery)
        {
            // Same flow as Search, but all options come from a SearchQuery object and the results
            // can be sorted after retrieval.
            string url = string.Empty, relativeUrl = string.Empty, type = string.Empty;
            WindowsImpersonationContext impersonationContext = null;
            AdvancedSearchResults searchResult = new AdvancedSearchResults();
            ODataFeed<SearchResult> searchResults = new ODataFeed<SearchResult>();

            // Validation runs outer to inner: the missing object, then the missing inner Query,
            // then the parent and text. Each failure is a 400 raised before any SharePoint access.
            if (searchQuery == null)
            {
                throw new ODataException(HttpStatusCode.BadRequest, "A Search query object must be specified");
            }

            Query query = searchQuery.Query;
            if (query == null)
            {
                throw new ODataException(HttpStatusCode.BadRequest, "A query object must be specified within the SearchQuery");
            }

            // A blank SearchQuery string also fails this check and gets the ParentID message.
            if (query.ParentID == null || query.ParentID.Count == 0 || string.IsNullOrEmpty(query.SearchQuery))
            {
                throw new ODataException(HttpStatusCode.BadRequest, "ParentID must be specified in the query object");
            }
            try
            {
                var connectorSession = (ConnectorSession)Request.Properties["connectorSession"];
                _logger.LogDebug($"{nameof(AdvancedSearch)}:: connectorSession.IV={connectorSession?.IV?.Length} bytes");
                _logger.LogDebug($"{nameof(AdvancedSearch)}:: connectorSession.S={connectorSession?.S?.Length} bytes");
                // Only the first ParentID scopes the search; any further ids in the list are
                // ignored.
                string parentid = query.ParentID.First();

                SharePointUtility.GetDecryptedPathById(parentid, out url, out relativeUrl, out type);
                string queryRelativeUrl = string.Empty;

                NetworkCredential credential = SharePointUtility.GetCredentialsFromCache();
                QueryService srv = new QueryService();

                // The same credential choice as Search with the branches swapped: impersonation
                // and default credentials only when no credential is cached.
                if (credential == null)
                {
                    impersonationContext = Auth.Impersonate(null);
                    srv.UseDefaultCredentials = true;
                }
                else
                {
                    srv.UseDefaultCredentials = false;
                    srv.Credentials = credential;
                }

                string spUrl = "", relUrl = "";

                SearchUtility.GetRelativeUrl(url, out relUrl, out spUrl);
                spUrl = spUrl == "/" ? string.Empty : spUrl;
                queryRelativeUrl = relUrl + spUrl + relativeUrl;
                // The XML is built from the whole SearchQuery object. The endpoint is assigned
                // just after, which is still before QueryEx, the first call that uses it.
                string queryXML = SearchUtility.GetSearchQueryXMLString(searchQuery, queryRelativeUrl);
                srv.Url = relUrl + "/_vti_bin/search.asmx";

                DataSet result = srv.QueryEx(queryXML);
                ODataContext context = new ODataContext(System.Web.HttpContext.Current.Request.Url, "Search");

                bool isPartialSearch = false;
                searchResults = SearchUtility.GetSearchQueryResults(parentid, relUrl, context, result, connectorSession, out isPartialSearch);
                searchResult.PartialResults = isPartialSearch;

                // Sorting happens in memory on the results this single QueryEx call returned, and
                // only when SortBy is non-empty. Ascending picks the direction.
                if (searchQuery.Sort != null && !string.IsNullOrEmpty(searchQuery.Sort.SortBy))
                {
                    SearchUtility.SortResults(searchResults, searchQuery.Sort.SortBy, searchQuery.Sort.Ascending);
                }

                searchResult.Results = searchResults.Feed;
            }
            catch (Exception ex)
            {
                // The same status mapping as Search: a message containing "401" gives 401, and
                // anything else is logged as critical and gives 500.
                if (ex.Message.Contains("401"))
                {
                    if (impersonationContext != null)
                    {
                        Auth.UnImpersonate(impersonationContext);
                    }
                    impersonationContext = Auth.Impersonate(null);
                    throw new ODataException(HttpStatusCode.Unauthorized, ex.Message);
                }

                _logger.LogCritical(ex, "An error occurred");
                throw new ODataException(HttpStatusCode.InternalServerError, ex.Message);
            }

            finally
            {
                if (impersonationContext != null)
                {
                    Auth.UnImpersonate(impersonationContext);
                }
            }

            return searchResult;
        }

        /// <summary>
        /// Resolves an absolute path to an Item. A path that isVariablePath accepts is not looked
        /// up in SharePoint; instead it is encrypted into an id and returned as a Folder.
        /// </summary>
        [ReadEnabled]
        public Item ByPath(string path)
        {
            ClientObject foundOnEncryptedPath;

            if (SharePointUtility.isVariablePath(path))
            {
                // The path is encrypted to Base64 with the key from SPOnPremise and then passed
                // through EncodeId, so the same path and key always yield the same id for later
                // Get calls to decrypt.
                string encryptionKey = SPOnPremise.GetEncryptionKey();
                string encodedId = ConnectorUtils.EncodeId(EncryptionService.Instance.EncryptToBase64(path, encryptionKey));
                var odataContext = ss.Navigate(null, null);

                return new Folder(encodedId, odataContext);
            }

            // Other paths are resolved by SharePointUtility into a client object, which is then
            // converted.
            foundOnEncryptedPath = SharePointUtility.GetEncryptedIdByPath(path);
            return ss.ToOData(foundOnEncryptedPath);
        }

        [ReadEnabled]
        public Item ByPath(string parentid, string path)
        {
            // Resolves path relative to the item identified by parentid, then returns either an
            // encrypted variable-path Folder or the fetched object.
            string url = string.Empty, relativeUrl = string.Empty, type = string.Empty;

            SharePointUtility.GetDecryptedPathById(parentid, out url, out relativeUrl, out type);

            // When decoding yields a URL but no type, the full URL is looked up, its id is taken
            // and decoded again. This refills url, relativeUrl and type with that id's values.
            if (!string.IsNullOrEmpty(url) && string.IsNullOrEmpty(type))
            {
                SharePointUtility.GetDecryptedPathById(SharePointUtility.GetId(SharePointUtility.GetEncryptedIdByPath(SharePointUtility.GetCompleteUrl(url, relativeUrl))), out url, out relativeUrl, out type);
            }

            // Normalizes the relative path: backslashes become slashes and one leading slash is
            // removed, so "\Docs\a.txt" becomes "Docs/a.txt". A null path stays null and adds
            // nothing when concatenated.
            if (path != null)
            {
                path = path.Replace('\\', '/');
                if (path.StartsWith("/"))
                    path = path.Substring(1, path.Length - 1);
            }

            // A separator is added so the join below is well formed. For example, "/Shared" and
            // "Docs/a.txt" give "/Shared/Docs/a.txt", while an empty relativeUrl is left empty.
            if (! string.IsNullOrEmpty(relativeUrl) && !relativeUrl.EndsWith("/"))
            {
                relativeUrl = relativeUrl + "/";
            }

            string completePath = SharePointUtility.GetCompleteUrl(url, relativeUrl + path);


            // Same variable-path handling as the single-argument ByPath, applied to the combined
            // URL.
            if(SharePointUtility.isVariablePath(completePath)){
                string encryptionKey = SPOnPremise.GetEncryptionKey();
                string encodedId = ConnectorUtils.EncodeId(EncryptionService.Instance.EncryptToBase64(completePath, encryptionKey));
                var odataContext = ss.Navigate(null, null);

                return new Folder(encodedId, odataContext);
            }

            // The type is passed as null, leaving the kind of the target to Get. The parent's id
            // is reused for the cookies.
            var sfFeed = SharePointUtility.Get(url, relativeUrl + path, null);
            KnownRootsContainer knownRootsById = SharePointUtility.SetCookiesForV1Call(parentid, sfFeed, Request);
            return ss.ToOData(sfFeed, knownRootsById);
        }


        // POST /Items({id}): "Span" on /Items makes no sense, but direct on {id} upload is valid.
        [WriteEnabled]
        public Item CreateFolder(string parentid, Item item, bool overwrite = false)
        {
            // Creates a subfolder named item.Name inside the item identified by parentid and
            // returns the new folder.
            string url = string.Empty, relativeUrl = string.Empty, type = string.Empty;

            SharePointUtility.GetDecryptedPathById(parentid, out url, out relativeUrl, out type);

            // The parent is fetched before impersonation starts. A missing parent and a parent of
            // type "file" both give 404.
            var parentItem = SharePointUtility.Get(url, relativeUrl, type);
            if (parentItem == null)
                throw new ODataException(HttpStatusCode.NotFound, "The parent item that you requested could not be found in the system.");

            if (type == "file")
                throw new ODataException(HttpStatusCode.NotFound, "CreateFolder is a property of Folders");

            // Enforce Limits: Keep this before all other Validation.
            item.Name = FormatItemName(item.Name, true);

            // Impersonate operates on the current thread, without a using statement, nothing else will run under this while active.
            WindowsImpersonationContext impersonationContext = Auth.Impersonate(null);
            // Stays null unless CreateFolder returns.
            ClientObject spItem = null;

            // Checked after FormatItemName has rewritten the name, so the SharePoint character
            // rules apply to the formatted name. Because nullAllowed is true above, a null name
            // also reaches this check.
            if (!SharePointUtility.IsValidSPFileOrFoldername(item.Name))
            {
                throw new ODataException(HttpStatusCode.BadRequest, string.Format("The folder name  '{0}' contains invalid characters. Please use a different name.", item.Name));
            }

            try
            {
                // The call sits in try/finally so the impersonation ends even when SharePoint
                // rejects the creation.
                spItem = SharePointUtility.CreateFolder(parentItem, item.Name);
            }
            finally
            {
                Auth.UnImpersonate(impersonationContext);
            }

            return ss.ToOData(spItem);
        }

        // POST /Items({id}): "Span" on /Items makes no sense, but direct on {id} upload is valid.
        [WriteEnabled]
        public Item Create(string id, Item item, bool overwrite = false)
        {
            // A POST on an id always creates a folder, because it forwards straight to
            // CreateFolder.
            return CreateFolder(id, item, overwrite);
        }

        [ReadEnabled]
        public Item GetParent(string parentid)
        {
            // Returns the Parent navigation property of the item identified by parentid.
            string url = string.Empty, relativeUrl = string.Empty, type = string.Empty;
            SharePointUtility.GetDecryptedPathById(parentid, out url, out relativeUrl, out type);
            // Allow type casts off the base API.

            var sfFeed = SharePointUtility.Get(url, relativeUrl, type);
            if (sfFeed == null)
                throw new ODataException(HttpStatusCode.NotFound, "The item that you requested could not be found in the system.");

            // The "Parent" reference context is passed to the conversion. A converted item whose
            // Parent is null gives 404.
            var refContext = new ODataContext(System.Web.HttpContext.Current.Request.Url, "Parent");
            KnownRootsContainer knownRootsById = SharePointUtility.SetCookiesForV1Call(parentid, sfFeed, Request);
            var item =  ss.ToOData(sfFeed, knownRootsById, referenceContext: refContext, id: parentid);

            if (item.Parent == null)
				throw new ODataException(HttpStatusCode.NotFound, "Item does not have a parent");

            return item.Parent;
        }

        [ReadEnabled]
        public ODataFeed<Item> GetChildren(string parentid)
        {
            // Lists the direct children of a folder as an "Items" feed.
            string url = string.Empty, relativeUrl = string.Empty, type = string.Empty;

            SharePointUtility.GetDecryptedPathById(parentid, out url, out relativeUrl, out type);

            var sfFeed = SharePointUtility.Get(url, relativeUrl, type);

            // The "Children" reference context is used both for the conversion and for the
            // returned feed. Any converted item that is not a Folder is refused with 404.
            var refContext = new ODataContext(System.Web.HttpContext.Current.Request.Url, "Children");
            KnownRootsContainer knownRootsById = SharePointUtility.SetCookiesForV1Call(parentid, sfFeed, Request);
            var item = ss.ToOData(sfFeed, knownRootsById, referenceContext: refContext, id: parentid);

            if (!(item is Folder))
                throw new ODataException(HttpStatusCode.NotFound, "Children is a property of Folders");

            return new ODataFeed<Item>((item as Folder).Children, "Items", refContext);
        }

        [ReadEnabled]
        public ItemInfo GetInfo(string parentid)
        {
            // Returns the Info of a folder or file. Unlike the other reads, no cookies are set and
            // no known roots are passed to the conversion.
            string url = string.Empty, relativeUrl = string.Empty, type = string.Empty;

            SharePointUtility.GetDecryptedPathById(parentid, out url, out relativeUrl, out type);

            var sfFeed = SharePointUtility.Get(url, relativeUrl, type);

            var refContext = new ODataContext(System.Web.HttpContext.Current.Request.Url, "Info");
            Item item = ss.ToOData(sfFeed, null, referenceContext: refContext, id: parentid);
            ItemInfo info = null;

            // Only Folder and File carry Info here. Any other kind, or a null Info, ends in the
            // 404 below.
            if (item is Folder)
            {
                info = (item as Folder).Info;
            }
            else if (item is MeldaRix.Api.Models.File)
            {
                info = (item as MeldaRix.Api.Models.File).Info;
            }

            if (info == null)
            {
                throw new ODataException(HttpStatusCode.NotFound, "No permissions found.");
            }

            return info;
        }

        [ReadEnabled]
        public ODataFeed<Item> GetBreadcrumbs(string parentid, string path = null, VRootType vroot = VRootType.AuxRoots | VRootType.AccountDevicesRoot |
                                                                                   VRootType.FavoriteFoldersRoot | VRootType.PersonalFoldersRoot |
                                                                                   VRootType.RecentFilesRoot | VRootType.SharedWithMeRoot |
                                                                                   VRootType.SyncsRoot | VRootType.UsersRoot)
        {
            // Builds the breadcrumb chain for the item through ss.GetBreadcrumbs with the known
            // roots from the cookies, then wraps the chain as an "Items" feed.
            string url = string.Empty, relativeUrl = string.Empty, type = string.Empty;

            SharePointUtility.GetDecryptedPathById(parentid, out url, out relativeUrl, out type);

            var sfFeed = SharePointUtility.Get(url, relativeUrl, type);
            if (sfFeed == null)
                throw new ODataException(HttpStatusCode.NotFound, "The item that you requested could not be found in the system.");

            KnownRootsContainer knownRootsById = SharePointUtility.SetCookiesForV1Call(parentid, sfFeed, Request);
            var items = ss.GetBreadcrumbs(sfFeed, knownRootsById);
            return ss.CreateFeed<Item>(items, "Items");
        }

        [ReadEnabled]
        public User GetLockedBy(string parentid)
        {
            // The item is fetched only to raise 404 when it is missing. The lock owner is then
            // read by GetLockedByUser from the decoded location, with a reference context on the
            // current request URL.
            string url = string.Empty, relativeUrl = string.Empty, type = string.Empty;
            SharePointUtility.GetDecryptedPathById(parentid, out url, out relativeUrl, out type);
            var sfFeed = SharePointUtility.Get(url, relativeUrl, type);
            if (sfFeed == null)
                throw new ODataException(HttpStatusCode.NotFound, "The item that you requested could not be found in the system.");

            ODataContext referenceContext = new ODataContext(System.Web.HttpContext.Current.Request.Url);
            return SharePointUtility.GetLockedByUser(url, relativeUrl, referenceContext, parentid);
        }

        // Rename.
        [WriteEnabled]
        public async Task<ODataObject> Patch(string id, Item item)
        {
            // Keep simple.
            string url = string.Empty, relativeUrl = string.Empty, type = string.Empty;

            // Holds the server-relative URL of the target, which the rename branch uses to load
            // its list item.
            string LeafRef = string.Empty;

            SharePointUtility.GetDecryptedPathById(id, out url, out relativeUrl, out type);

            var spItem = SharePointUtility.Get(url, relativeUrl, type);
            if (spItem == null)
                throw new ODataException(HttpStatusCode.NotFound, "Item not found");

            // A request carrying a parent with an Id is a move; otherwise only the name is
            // changed.
            bool WillItemMove = item.Parent != null && item.Parent.Id != null;

            // Sites can be renamed but never moved, so a move of a Web gives 501.
            if (SharePointUtility.isWeb(spItem))
            {

                if (WillItemMove)
                    {
                        throw new ODataException(HttpStatusCode.NotImplemented, "Move not implemented.");
                    }
                else
                    {
                        LeafRef = ((Web)spItem).ServerRelativeUrl;
                    }
            }
            else if (SharePointUtility.isFolder(spItem))
            {
                // Folders and files differ only in the type they are cast to before reading
                // ServerRelativeUrl.
                LeafRef = ((Microsoft.SharePoint.Client.Folder)spItem).ServerRelativeUrl;
            }
            else
            {
                // Anything that is neither a Web nor a Folder is cast to File, so any other kind
                // of object fails here with an invalid cast.
                LeafRef = ((Microsoft.SharePoint.Client.File)spItem).ServerRelativeUrl;
            }

            // Make the changes.
            WindowsImpersonationContext impersonationContext = Auth.Impersonate(null);
            // Impersonate has to happen before we recover ctx, because ctx if build off the token information.
            ClientContext ctx = (spItem.Context as ClientContext);
            // The context of the fetched object is reused for the changes. If it is not a
            // ClientContext, the request gives 404.
            if (ctx == null)
                throw new ODataException(HttpStatusCode.NotFound, "Item not found");

            //  This is the move part. 
            if (WillItemMove)
            {
                    // Decoding the new parent's id replaces url and type with the parent's values,
                    // and those are used for the re-fetch at the end.
                    string parentRelativeURL;
                    SharePointUtility.GetDecryptedPathById(item.Parent.Id, out url, out parentRelativeURL, out type);

                    var parentUri = new Uri(url);
                    // Interpret the urls as paths. We are dividing into absolute and relative pieces.
                    var absolutePath = parentUri.LocalPath.IsNullOrEmpty() || parentUri.LocalPath == "/" ? parentRelativeURL : parentUri.LocalPath + parentRelativeURL;

                    // Test against the different item types.
                    if (SharePointUtility.isFolder(spItem))
                    {
                        // The folder is moved by SharePointUtility.MoveTo, and its new location is
                        // rebuilt from the parent path and the name sent in the request, not the
                        // folder's current name.
                        var folder = (Microsoft.SharePoint.Client.Folder)spItem;
                        // We don't need to include the filename, move it operates on a folder.

                        SharePointUtility.MoveTo(ctx, folder, absolutePath);
                        relativeUrl = parentRelativeURL + "/" + item.Name;
                    }
                    else
                    {
                        // File.
                        var file = (Microsoft.SharePoint.Client.File)spItem;
                        // Don't include a Filename, file needs the document name.
                        file.MoveTo(absolutePath + "/" + file.Name, Microsoft.SharePoint.Client.MoveOperations.Overwrite);
                        // The file keeps its own name and is moved with Overwrite, so an existing
                        // file of that name in the target folder is replaced. The re-fetch then
                        // uses the parent's relative path.
                        relativeUrl = parentRelativeURL;
                    }

                    // Sends the queued move to SharePoint; nothing changes on the server before
                    // this call.
                    ctx.ExecuteQuery();
            }
            else
            {
                // The rename writes FileLeafRef on the list item, commits it with Update and
                // ExecuteQuery, and reads FileRef back as the new server-relative path. If no list
                // item is found, relativeUrl keeps the old path for the re-fetch.
                ListItem item1 = SharePointUtility.GetListItem(ctx, LeafRef);
                // If we're unable to load the item, just exit and let the error return processing throw an error.
                if (item1 != null)
                {
                    // For this case, use direct assignment, the move and copy functions act differently.
                    item1["FileLeafRef"] = item.Name;
                    item1.Update();
                    ctx.ExecuteQuery();
                    relativeUrl = item1["FileRef"].ToString();
                }
            }

            // Impersonation ends after the SharePoint writes and before the item is fetched again.
            Auth.UnImpersonate(impersonationContext);

            // The item is re-fetched at its new location, with url and type as the branch above
            // left them, so the response shows the post-change state.
            var sfFeed = SharePointUtility.Get(url, relativeUrl, type);
            if (sfFeed == null)
                throw new ODataException(HttpStatusCode.NotFound, "The item that you requested could not be found in the system.");

            // Cookies are keyed on the id the caller sent, even though the item may now live
            // elsewhere.
            KnownRootsContainer knownRootsById = SharePointUtility.SetCookiesForV1Call(id, sfFeed, Request);
            var itemResponse = ss.ToOData(sfFeed, knownRootsById);

            // The update event is published only after the response is built. A failure is logged,
            // and the rename still succeeds.
            try
            {
                var meldaRixClient = await ShareUtility.GetMeldaRixClientAsync();
                await eventHandler.PublishConnectorUpdateEvent(meldaRixClient, mapper.Map<MeldaRix.Api.Client.Models.Item>(itemResponse), connectorType, id);
            }
            catch (Exception e)
            {
                _logger.LogWarning(e, "Failed to publish rename event.");
            }

            return itemResponse;
        }

        // Remove.
        [WriteEnabled]
        public async Task Delete(string id)
        {
            // Sends the item to the SharePoint recycle bin and publishes a delete event.
            string url = string.Empty, relativeUrl = string.Empty, type = string.Empty;
            string LeafRef = string.Empty;

            SharePointUtility.GetDecryptedPathById(id, out url, out relativeUrl, out type);

            var spItem = SharePointUtility.Get(url, relativeUrl, type);
            if (spItem == null)
            {
                throw new ODataException(HttpStatusCode.NotFound, "Item not found");
            }

            // The same choice of server-relative URL as in Patch: Web, then Folder, otherwise
            // File.
            if (SharePointUtility.isWeb(spItem))
            {
                LeafRef = ((Web)spItem).ServerRelativeUrl;
            }
            else if (SharePointUtility.isFolder(spItem))
            {
                LeafRef = ((Microsoft.SharePoint.Client.Folder)spItem).ServerRelativeUrl;
            }
            else
            {
                LeafRef = ((Microsoft.SharePoint.Client.File)spItem).ServerRelativeUrl;
            }

            ClientContext ctx = (spItem.Context as ClientContext);

            // The list item is looked up by server-relative URL through the object's own
            // ClientContext.
            ListItem item = SharePointUtility.GetListItem(ctx, LeafRef);

            WindowsImpersonationContext impersonationContext = Auth.Impersonate(null);

            // Recycle moves the item to the recycle bin rather than erasing it. When no list item
            // was found, nothing is removed, no error is raised and the event is still published.
            if (item != null)
            {
                item.Recycle();
                ctx.ExecuteQuery();
            }

            Auth.UnImpersonate(impersonationContext);

            try
            {
                var meldaRixClient = await ShareUtility.GetMeldaRixClientAsync();
                // The event is built from the object fetched before the deletion.
                var odataItem = ss.ToOData(spItem);
                await eventHandler.PublishConnectorDeleteEvent(meldaRixClient, mapper.Map<MeldaRix.Api.Client.Models.Item>(odataItem), connectorType);
            }
            catch (Exception e)
            {
                _logger.LogWarning(e, "Failed to publish event.");
            }
        }

        [ReadEnabled]
        public async Task<HttpResponseMessage> Download(string parentid, bool redirect = true)
        {
            // Streams a file's bytes. With redirect false, it returns a DownloadSpecification
            // pointing back at this action instead.
            string url = string.Empty, relativeUrl = string.Empty, type = string.Empty;
            SharePointUtility.GetDecryptedPathById(parentid, out url, out relativeUrl, out type);

            var spItem = SharePointUtility.Get(url, relativeUrl, type);

            if (spItem == null)
            {
                throw new ODataException(HttpStatusCode.NotFound, "File not found");
            }

            // Sites and folders get 403, so only files pass this point.
            if (SharePointUtility.isWeb(spItem) || SharePointUtility.isFolder(spItem))
            {
                throw new ODataException(HttpStatusCode.Forbidden, "Folders cannot be downloaded.");
            }

            if (!redirect)
            {
                var response = new DownloadSpecification()
                {
                    // Remove query params and ensure the uri ends in https
                    DownloadUrl = new Uri(Request.RequestUri.GetLeftPart(UriPartial.Path).Replace("http://", "https://"))
                };

                return Request.CreateResponse(response);
            }

            HttpResponseMessage result = new HttpResponseMessage();

            // Only the first Range header value is used; a request without one receives the whole
            // file.
            string rangeHeader = Request.Headers.Contains("Range") ? Request.Headers.GetValues("Range").FirstOrDefault() : null;
            string fileName = null;

            Microsoft.SharePoint.Client.File spFile = (Microsoft.SharePoint.Client.File)spItem;
            DateTime startTime = default(DateTime);
            DateTime endTime = default(DateTime);

            // Impersonate operates on the current thread, without a using statement, nothing else will run under this while active.
            WindowsImpersonationContext impersonationContext = Auth.Impersonate(null);
            #region Impersonate Wrapper
            try
            {
	            // A new ClientContext is made for the decoded site URL, and the cached credential
	            // is assigned only when one exists.
	            ClientContext ctx = new ClientContext(url);
                NetworkCredential credential = SharePointUtility.GetCredentialsFromCache();
	            if (credential != null)
	            {
		            ctx.Credentials = credential;
	            }

                // The times bracket opening the binary and building the headers. The body itself
                // is streamed only after the method returns.
                startTime = DateTime.Now;
                FileInformation fi = Microsoft.SharePoint.Client.File.OpenBinaryDirect(ctx, relativeUrl);
                if (rangeHeader != null)
                {
                    // For example, "bytes=100-199" splits on '=' and '-' into "bytes", "100" and
                    // "199". A start below zero, at or past the stream length, or above the end is
                    // refused.
                    string[] parts = rangeHeader.Split(new char[] { '=', '-' });
                    int start = Convert.ToInt32(parts[1]);
                    int end = Convert.ToInt32(parts[2]);
                    if (start < 0 || start >= fi.Stream.Length || start > end)
                        throw new ODataException(HttpStatusCode.InternalServerError, "Invalid Range header");
                    // Positions the stream at the first requested byte.
                    fi.Stream.Seek(start, System.IO.SeekOrigin.Begin);
                    // The range's end is inclusive: for start 100 and end 199 the stream ends after
                    // byte 199 (or at the file's end), so bytes 100 to 199 are sent.
                    fi.Stream.SetLength(Math.Min(end + 1, fi.Stream.Length));
                }


                result.StatusCode = HttpStatusCode.OK; // In support of Range header. This should be 206 PARTIAL CONTENT.
                result.Content = new StreamContent(fi.Stream, 256 * 1024); // 256 KB is iOS, find other platform.
                // The response is marked as an attachment under the SharePoint file name, with a
                // content type looked up from that name.
                result.Content.Headers.ContentDisposition = new ContentDispositionHeaderValue("attachment");
                fileName = spFile.Name;
                result.Content.Headers.ContentDisposition.FileName = fileName;
                result.Content.Headers.ContentType = new MediaTypeHeaderValue(MimeTypes.Get(fileName));
                // Content-Length is taken from the list item's File_x0020_Size field, or for a range
                // from what is left of the stream.
                var LengthInBytes = spFile.ListItemAllFields["File_x0020_Size"];
                // For example, with range 100-199 on a 1000-byte file, the stream length becomes
                // 200 and the position is 100, so the Content-Length is 100.
                result.Content.Headers.ContentLength = rangeHeader != null ? fi.Stream.Length - fi.Stream.Position : Convert.ToInt64(LengthInBytes);
                endTime = DateTime.Now;
            }
            catch (Exception e)
            {
                // Every failure becomes a 500 with the original message, including the Invalid
                // Range ODataException thrown above.
                throw new ODataException(HttpStatusCode.InternalServerError, e.Message);
            }
            #endregion Impersonate Wrapper
            finally
            {
                // The impersonation ends before the analytics call and before the response is
                // returned.
                Auth.UnImpersonate(impersonationContext);
            }

            try
            {
                // Analytics run after the response is fully built, and their failures are only
                // logged.
                await CommenceDownloadAnalyticEvent(spItem, startTime, endTime);
            }
            catch (Exception e)
            {
                _logger.LogWarning(e, "Failed to publish event.");
            }

            return result;
        }

        /// <summary>
        /// Converts the downloaded object, maps it to the client model and publishes it with the
        /// measured start and end times. Exceptions propagate to Download, which logs them.
        /// </summary>
        private async Task CommenceDownloadAnalyticEvent(ClientObject sfItem, DateTime startTime, DateTime endTime)
        {
            var meldaRixClient = await ShareUtility.GetMeldaRixClientAsync();
            var odataItem = ss.ToOData(sfItem);
            await eventHandler.PublishConnectorDownloadEvent(meldaRixClient, mapper.Map<MeldaRix.Api.Client.Models.Item>(odataItem), startTime, endTime, connectorType);
        }

        [WriteEnabled]
        public async Task<Item> CheckIn(string parentid, string message = null)
        {
            // Checks the file in with an optional comment. A false result from CheckInContent
            // becomes a 500 carrying its error text.
            string url = string.Empty, relativeUrl = string.Empty, type = string.Empty;
            SharePointUtility.GetDecryptedPathById(parentid, out url, out relativeUrl, out type);
            var spFile = SharePointUtility.Get(url, relativeUrl, type);
            if (spFile == null)
                throw new ODataException(HttpStatusCode.NotFound, "The item that you requested could not be found in the system.");

            string error;
            if (!SharePointUtility.CheckInContent(url, relativeUrl, message, out error))
                throw new ODataException(HttpStatusCode.InternalServerError, error);

            // The returned item is converted from the object fetched before the check-in.
            var item = ss.ToOData(spFile);

            try
            {
                // The lock owner's email is read inside the try block, so a missing user only
                // causes a logged warning.
                var lockedUser = ((Microsoft.SharePoint.Client.File)spFile).LockedByUser;
                var meldaRixClient = await ShareUtility.GetMeldaRixClientAsync();
                await eventHandler.PublishConnectorFileLockDeleteEvent(meldaRixClient, mapper.Map<MeldaRix.Api.Client.Models.Item>(item), connectorType, lockedUser.Email);
            }
            catch (Exception e)
            {
                _logger.LogWarning(e, "Failed to publish event.");
            }
            return item;
        }

        [WriteEnabled]
        public async Task<Item> CheckOut(string parentid)
        {
            // Checks the file out, then re-fetches it by its server-relative URL as a "file" so
            // the returned item is read after the checkout.
            string url = string.Empty, relativeUrl = string.Empty, type = string.Empty;
            SharePointUtility.GetDecryptedPathById(parentid, out url, out relativeUrl, out type);
            var spFile = SharePointUtility.Get(url, relativeUrl, type);
            if (spFile == null)
                throw new ODataException(HttpStatusCode.NotFound, "The item that you requested could not be found in the system.");

            string error;
            if (!SharePointUtility.CheckOutContent(url, relativeUrl, out error))
                throw new ODataException(HttpStatusCode.InternalServerError, error);

            var file = (Microsoft.SharePoint.Client.File)spFile;
            var item = ss.ToOData(SharePointUtility.Get(file.Context.Url, file.ServerRelativeUrl, "file"));

            try
            {
                // The lock owner is read from the object fetched before the checkout, and that
                // user's email goes with the lock-create event.
                var lockedUser = file.LockedByUser;
                var meldaRixClient = await ShareUtility.GetMeldaRixClientAsync();
                await eventHandler.PublishConnectorFileLockCreateEvent(meldaRixClient, mapper.Map<MeldaRix.Api.Client.Models.Item>(item), connectorType, lockedUser.Email);
            }
            catch (Exception e)
            {
                _logger.LogWarning(e, "Failed to publish event.");
            }
            return item;
        }

        [WriteEnabled]
        public async Task<Item> DiscardCheckOut(string parentid)
        {
            // Discards a checkout and re-fetches the file the same way CheckOut does.
            string url = string.Empty, relativeUrl = string.Empty, type = string.Empty;
            SharePointUtility.GetDecryptedPathById(parentid, out url, out relativeUrl, out type);
            var spFile = SharePointUtility.Get(url, relativeUrl, type);
            if (spFile == null)
                throw new ODataException(HttpStatusCode.NotFound, "The item that you requested could not be found in the system.");

            string error;
            if (!SharePointUtility.DiscardCheckOutContent(url, relativeUrl, out error))
                throw new ODataException(HttpStatusCode.InternalServerError, error);

            var file = (Microsoft.SharePoint.Client.File)spFile;
            var item = ss.ToOData(SharePointUtility.Get(file.Context.Url, file.ServerRelativeUrl, "file"));

            try
            {
                var meldaRixClient = await ShareUtility.GetMeldaRixClientAsync();
                var referenceContext = new ODataContext(System.Web.HttpContext.Current.Request.Url);
                // The lock owner is looked up again after the discard, and that user's Id is sent
                // with the discard event.
                var lockedBy = SharePointUtility.GetLockedByUser(url, relativeUrl, referenceContext, parentid);
                await eventHandler.PublishConnectorFileLockDiscardEvent(meldaRixClient, mapper.Map<MeldaRix.Api.Client.Models.Item>(item), connectorType, lockedBy.Id);
            }
            catch (Exception e)
            {
                _logger.LogWarning(e, "Failed to publish event.");
            }

            return item;
        }

        // Operations that we don't need/have.

        [WriteEnabled]
        public ODataObject Copy(string parentid, string targetid)
        {
            // Each of the operations from here to Send always answers 501, whatever arguments are
            // given.
            throw new ODataException(HttpStatusCode.NotImplemented, "Copy not implemented.");
        }

        [WriteEnabled]
        public ODataFeed<Item> Stream(string parentid, bool includeDeleted = false)
        {
            throw new ODataException(HttpStatusCode.NotImplemented, "Stream not implemented");
        }

        [WriteEnabled]
        public Item CreateNote(string parentid, Note note)
        {
            throw new ODataException(HttpStatusCode.NotImplemented, "Note not implemented.");
        }

        [WriteEnabled]
        public Item CreateLink(string parentid, Link link)
        {
            throw new ODataException(HttpStatusCode.NotImplemented, "Link not implemented.");
        }

        [WriteEnabled]
        public SymbolicLink CreateSymbolicLink(string parentid, SymbolicLink symlink, bool overwrite = false)
        {
            throw new ODataException(HttpStatusCode.NotImplemented, "SymbolicLink not implemented.");
		}

        [WriteEnabled]
        public Item PatchLink(string id, Link link, bool notify = false)
        {
            throw new ODataException(HttpStatusCode.NotImplemented, "PatchLink not implemented.");
        }

        [WriteEnabled]
        public Item PatchNote(string id, Note note, bool notify = false)
        {
            throw new ODataException(HttpStatusCode.NotImplemented, "PatchNote not implemented.");
        }

        [WriteEnabled]
        public Item PatchSymbolicLink(string id, SymbolicLink symlink)
        {
            throw new ODataException(HttpStatusCode.NotImplemented, "PatchSymbolicLink not implemented.");
        }

        [ReadEnabled]
        public HttpResponseMessage GetThumbnail(string parentid, int size = 75)
        {
            throw new ODataException(HttpStatusCode.NotImplemented, "Thumbnail not implemented.");
        }

        [ReadEnabled]
        public void Send(string parentid, ODataObject parameters, string email, string subject, string body = "",
                         bool ccSender = false, bool requireLogin = false, bool sendAnon = false,
                         bool requireUserInfo = false, int expirationDays = 30, bool notifyOnDownload = false,
                         bool isViewOnly = false, int maxDownloads = -1)
        {
            // Always 501; none of the sharing options are read.
            throw new ODataException(HttpStatusCode.NotImplemented, "Send not implemented.");
        }

        // Enforce Name Limits.
        protected string FormatItemName(string name, bool nullAllowed = true)
        {
            // A null name is returned unchanged when nullAllowed is true. Otherwise, a name that
            // FormatForFileSystem reduces to "" is rejected with 400.
            if (name == null && !nullAllowed)
                throw new ODataException(HttpStatusCode.BadRequest, "Name is mandatory");
            if (name != null)
            {
                name = FileUtility.FormatForFileSystem(name);
                if (name.Length == 0)
                    throw new ODataException(HttpStatusCode.BadRequest, "Name must not be empty");
            }

            return name;
        }

        // This is the type casting list. Not well supported right now. So this is at minimum.
        public static IList<string> GetTypeCasts()
        {
            // Builds a new list on each call with five type-cast names.
            return new List<string> {
                "Folder",
                "File",
                "Link",
                "Note",
                "SymbolicLink"
            };
        }

        // Mapping Navigation Property Controllers to Entity Types
        public static IDictionary<string, string> GetNavigationProperties()
        {
            // Maps each navigation property to the controller or entity set that serves it; a new
            // dictionary is built on each call.
            return new Dictionary<string, string>
            {
                { "AccessControls", "AccessControls" },
                { "Owner", "Users" },
                { "Parent", "Items" },
                { "Children", "Items" },
                { "Thumbnail", "Items" },
                { "Breadcrumbs", "Items" },
                { "LockedBy", "Items" },
                { "Info", "Items" },
                { "Metadata", "Metadata" }
            };
        }
    }
}
