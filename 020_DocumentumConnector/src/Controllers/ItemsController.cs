/*
 * Serves an OData-style item API over a Documentum repository. Each action looks up a repository
 * object by id through DocumentumUtility, converts it with the shared DocumentumSerializer into a
 * MeldaRix Item, Folder or File, and returns it or one of its navigation properties; a missing
 * object becomes an ODataException with status 404. Several actions read a "knownRoots" dictionary
 * from the request properties, which must already be there because the indexer throws on a missing
 * key, and pass it to the serializer. Delete and Download publish a connector event after the
 * repository work, and only log a publishing failure. Upload hands off to an uploader chosen by
 * method name.
 */
using DocumentumConnector.Util;
using Emc.Documentum.Rest.Sample.Http;
using Emc.Documentum.Rest.Sample.Http.DataModel;
using Emc.Documentum.Rest.Sample.Http.Net;
using MeldaRix.Api.Client.Extensions;
using MeldaRix.Api.Client.FileSystem;
using MeldaRix.Api.Models;
using MeldaRix.Libraries.StorageCenter;
using MeldaRix.StorageCenter.Connector.Web.Shared.EventAnalytics;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Web;
using System.Web.Http;
using AutoMapper;
using DocumentumConnector.Mappers;
using DocumentumConnector.Uploaders;
using Folder = MeldaRix.Api.Models.Folder;
using Link = MeldaRix.Api.Models.Link;


namespace DocumentumConnector.Controllers
{
    /// <summary>
    /// This controller exposes repository objects as MeldaRix items. Every action requires
    /// authorization and passes through the session cookie filter, and the Read/WriteEnabled
    /// attributes gate each action.
    /// </summary>
    [CustomAuthorize]
    [SetSessionCookie]
    public class ItemsController : ApiController
    {
        /// <summary>
        /// Converts the API-model Item into the client-model Item that the event handler accepts;
        /// Delete and Download use it when publishing.
        /// </summary>
        private readonly IMapper mapper = SFClientModelMapper.GetMapper();
        /// <summary>
        /// Turns repository objects into OData items; every action shares the instance returned by
        /// GetInstance.
        /// </summary>
        protected DocumentumSerializer ds = DocumentumSerializer.GetInstance();
        protected ConnectorEventHandler eventHandler = new ConnectorEventHandler();
        /// <summary>
        /// Name of the Documentum enum member, sent with each published Delete and Download event
        /// to identify the connector.
        /// </summary>
        protected string connectorType = ConnectorType.Documentum.ToString();
        /// <summary>
        /// Used for every 404 caused by a missing object, a missing parent or an unmatched path
        /// segment.
        /// </summary>
        private const string NOT_FOUND_MSG = "The item that you requested could not be found in the system.";
        private const string DUPLICATE_FOLDER_MSG = "A folder with this name already exists";

        [ReadEnabled]
        public Item Get()
        {
            throw new ODataException(HttpStatusCode.NotImplemented, "Get not implemented.");
        }

        /// <summary>
        /// Fetches the object by id and serializes it with the known roots. With setRoot it also
        /// builds a RemoteReference that makes this item the root ("/") and stores it, encoded, as
        /// a cookie in the request properties under "rootCookie". The cookie name is "sfroot"
        /// followed by the item id, so item "abc" yields "sfrootabc". The cookie is secure, lasts
        /// one day and is scoped to the application path.
        /// </summary>
        [ReadEnabled]
        public Item Get(string id, bool setRoot = false)
        {
            var documentumItem = DocumentumUtility.Get(id);
            if (documentumItem == null)              
            {
                throw new ODataException(HttpStatusCode.NotFound, NOT_FOUND_MSG);
            }
            var context = new ODataContext(HttpContext.Current.Request.Url);
            var knownRoots = (Dictionary<string, RemoteReference>)Request.Properties["knownRoots"];

            var item = ds.ToOData(documentumItem, null, null, id: id, knownRoots: knownRoots);
            if (setRoot)
            {
                var rr = new RemoteReference()
                {
                    ItemIdPath = "/",
                    ChildItemId = item.Id,
                    SymbolicLinkId = "",
                    SymbolicLinkParent = Request.RequestUri
                };
                Request.Properties["rootCookie"] = new HttpCookie("sfroot" + item.Id, rr.Encode(false))
                {
                    Secure = true,
                    Expires = DateTime.Now.AddDays(1),
                    Path = HttpContext.Current.Request.ApplicationPath                 
                };
            }
            return item;
        }

        /// <summary>
        /// Resolves the name to an id with GetIdFromName, then serializes the fetched object with
        /// no context and no known roots.
        /// </summary>
        [ReadEnabled]
        public Item ByPath(string path)
        {
            var documentumItem = DocumentumUtility.Get(DocumentumUtility.GetIdFromName(path));
            return ds.ToOData(documentumItem);
        }

        /// <summary>
        /// Walks a relative path down from the parent, one child lookup per segment, and returns
        /// the object the last segment names.
        /// </summary>
        [ReadEnabled]
        public Item ByPath(string parentid, string path)
        {
            var parent = DocumentumUtility.Get(parentid);
            if (parent == null)
            {
                throw new ODataException(HttpStatusCode.NotFound, NOT_FOUND_MSG);
            }

            object documentumItem = parent;
            
            // A null path gives 404. An empty path, or one made only of separators, yields no
            // segments, so the parent itself is returned.
            if (path != null)
            {
                char[] seps = new char[] { '/', '\\' };
                // Trimming the outer separators and dropping empty entries means "/a//b/" and
                // "a\b" both give the segments "a" and "b".
                path = path.Trim(seps);
                var items = path.Split(seps, StringSplitOptions.RemoveEmptyEntries);
                foreach(var pathSegment in items)
                {
                    // Each step lists the children of the object matched so far, so a segment only
                    // matches inside the previous match.
                    var children = DocumentumUtility.GetChildren(documentumItem);
                    if (children == null)
                    {
                        throw new ODataException(HttpStatusCode.NotFound, NOT_FOUND_MSG);
                    }

                    // Matches the repository name first, ignoring case, and falls back to the
                    // display name. SingleOrDefault throws if two children share the matched name.
                    // For "Reports/2020", the child of the parent named "reports" is found first,
                    // then its child "2020".
                    documentumItem = children.SingleOrDefault(child => pathSegment.Equals(DocumentumUtility.GetName(child), StringComparison.OrdinalIgnoreCase));
                    if (documentumItem == null)
                    {
                        documentumItem = children.SingleOrDefault(child => pathSegment.Equals(DocumentumUtility.GetDisplayName(child), StringComparison.OrdinalIgnoreCase));
                    }
                    if (documentumItem == null)
                    {
                        throw new ODataException(HttpStatusCode.NotFound, NOT_FOUND_MSG);
                    }
                }

                var context = new ODataContext(HttpContext.Current.Request.Url);
                return ds.ToOData(documentumItem, null, context);
            }
            else
            {
                throw new ODataException(HttpStatusCode.NotFound, NOT_FOUND_MSG);
            }
        }
        
        /// <summary>
        /// The parent must exist and be a folder; both failures give 404.
        /// </summary>
        [WriteEnabled]
        public Item CreateFolder(string parentid, Item item, bool overwrite = false)
        {
            var parentObj = DocumentumUtility.Get(parentid);
            if (parentObj == null)
            {
                throw new ODataException(HttpStatusCode.NotFound, NOT_FOUND_MSG);
            }
            if (!DocumentumUtility.IsFolder(parentObj))
            {
                throw new ODataException(HttpStatusCode.NotFound, "CreateFolder is a property of Folders");
            }
            object newFolder = null;
            // Normalizes the name for the file system. A null name passes through because
            // nullAllowed defaults to true.
            item.Name = FormatItemName(item.Name);
            // The duplicate check runs only when overwrite is false and gives 409. With overwrite
            // true it is skipped, and the flag is passed on to CreateFolder.
            if (!overwrite && DocumentumUtility.FolderExists(parentObj, item.Name))
            {
                throw new ODataException(HttpStatusCode.Conflict, DUPLICATE_FOLDER_MSG);
            }
            newFolder = DocumentumUtility.CreateFolder(parentObj, item.Name, overwrite);

            return ds.ToOData(newFolder);
        }

        /// <summary>
        /// Forwards to CreateFolder, so this action only ever creates folders.
        /// </summary>
        [WriteEnabled]
        public Item Create(string id, Item item, bool overwrite = false)
        {
            return CreateFolder(id, item, overwrite);
        }

        /// <summary>
        /// Serializes the object with a "Parent" context and returns the Parent the serializer
        /// filled in. An item without a parent gives 404.
        /// </summary>
        [ReadEnabled]
        public Item GetParent(string parentid)
        {
            var item = DocumentumUtility.Get(parentid);
            if (item == null)
            {
                throw new ODataException(HttpStatusCode.NotFound, NOT_FOUND_MSG);
            }
            var context = new ODataContext(HttpContext.Current.Request.Url, "Parent");
            var result = ds.ToOData(item, context: context);

            if (result.Parent == null)
            {
                throw new ODataException(HttpStatusCode.NotFound, "Item does not have a parent");
            }
            return result.Parent;
        }

        /// <summary>
        /// Returns the folder's children as a feed named "Items". The children come from the
        /// serialized Folder, built with a "Children" context and the known roots.
        /// </summary>
        [ReadEnabled]
        public ODataFeed<Item> GetChildren(string parentid)
        {
            var context = new ODataContext(HttpContext.Current.Request.Url, "Children");
            var parent = DocumentumUtility.Get(parentid);
            if (parent == null)
            {
                throw new ODataException(HttpStatusCode.NotFound, NOT_FOUND_MSG);
            }
            var children = DocumentumUtility.GetChildren(parent).ToList();
            var knownRoots = (Dictionary<string, RemoteReference>)Request.Properties["knownRoots"];

            var item = ds.ToOData(parent, context: context, id: parentid, knownRoots: knownRoots);
            
            // Serialization happens before this check, so a non-folder is fully converted before
            // the request is rejected with 404.
            if (item is Folder == false)
            {
                throw new ODataException(HttpStatusCode.NotFound, "Children is a property of Folders");
            }
            return new ODataFeed<Item>((item as Folder).Children, "Items", context);
        }

        /// <summary>
        /// Serializes with an "Info" context and returns the Info of the resulting Folder or File.
        /// Any other type, or a null Info, gives 404.
        /// </summary>
        [ReadEnabled]
        public ItemInfo GetInfo(string parentid)
        {
            var parent = DocumentumUtility.Get(parentid);
            if (parent == null)
            {
                throw new ODataException(HttpStatusCode.NotFound, NOT_FOUND_MSG);
            }

            var context = new ODataContext(HttpContext.Current.Request.Url, "Info");
            var knownRoots = (Dictionary<string, RemoteReference>)Request.Properties["knownRoots"];
            var item = ds.ToOData(parent, context: context, knownRoots: knownRoots);

            ItemInfo result = null;
            if (item is Folder)
            {
                result = (item as Folder).Info;
            }
            else if (item is File)
            {
                result = (item as File).Info;
            }
            if (result == null) {
                throw new ODataException(HttpStatusCode.NotFound, "No permissions found.");
            }
            return result;
        }

        [ReadEnabled]
        public User GetLockedBy(string parentid)
        {
            throw new ODataException(HttpStatusCode.NotImplemented, "GetLockedBy not implemented.");
        }

        /// <summary>
        /// Deletes a folder or document and then publishes a delete event for it.
        /// </summary>
        [WriteEnabled]
        public async Task Delete(string id)
        {
            // The del-non-empty=true query option is passed only to the folder delete; a document
            // is deleted without options.
            GenericOptions genericOptions = new GenericOptions();
            genericOptions.SetQuery("del-non-empty", "true");

            var documentumItem = DocumentumUtility.Get(id);
            // The item is serialized before the delete so that the event still carries its data
            // afterwards.
            var item = ds.ToOData(documentumItem);

            if (documentumItem == null)
            {
                throw new ODataException(HttpStatusCode.NotFound, NOT_FOUND_MSG);
            }
            
            // Only Folder and Document objects are deleted. For any other type nothing is removed,
            // but the event is still published.
            if (documentumItem is Emc.Documentum.Rest.Sample.Http.DataModel.Folder)
            {
                (documentumItem as Emc.Documentum.Rest.Sample.Http.DataModel.Folder).Delete(genericOptions);
            }

            if (documentumItem is Document)
            {
                (documentumItem as Document).Delete();
            }

            // Publishing happens after the delete has returned. A failure is logged and the
            // request still succeeds.
            try
            {
                var meldaRixClient = await ShareUtility.GetMeldaRixClientAsync();
                await eventHandler.PublishConnectorDeleteEvent(meldaRixClient, mapper.Map<MeldaRix.Api.Client.Models.Item>(item), connectorType);
            }
            catch (Exception ex)
            {
                LogManager.WriteLog(LogLevel.Error, LogMessageType.Exception, "Failed to publish Delete event. " + ex);
            }
        }

        /// <summary>
        /// With redirect false, returns only a download URL. Otherwise streams the content,
        /// optionally limited to one byte range, and then publishes a download event.
        /// </summary>
        [ReadEnabled]
        public async Task<HttpResponseMessage> Download(string parentid, bool redirect = true)
        {
            var documentumItem = DocumentumUtility.Get(parentid);
            if (documentumItem == null)
            {
                throw new ODataException(HttpStatusCode.NotFound, NOT_FOUND_MSG);
            }

            if (!redirect)
            {
                // GetLeftPart(Path) drops the query string, and the scheme is forced to https.
                var specs = new DownloadSpecification
                {
                    //Return a URL to our own DownloadHandler, which will return back the file. The reason for doing this is so that we can properly clear the Sessoin Cookie
                    //from the Web Response.
                    DownloadUrl = new Uri(Request.RequestUri.GetLeftPart(UriPartial.Path).Replace("http://", "https://"))
                };
                return Request.CreateResponse(specs);
            }

            var response = new HttpResponseMessage();
            // Only the first Range header value is used, for example "bytes=100-199".
            var requestHeaders = Request.Headers.Contains("Range") ? Request.Headers.GetValues("Range").FirstOrDefault() : null;
            var downloadStartTime = DateTime.Now;
            DateTime downloadEndTime;
            try
            {
                var stream = DocumentumUtility.GetReadStream(documentumItem);
                if (requestHeaders != null)
                {
                    // Splitting "bytes=100-199" on '=' and '-' gives "bytes", "100", "199". For
                    // "bytes=100-" the third part is empty, so end becomes the last byte: with a
                    // 1000-byte stream, start 100 and end 999.
                    var rangeValues = requestHeaders.Split(new char[] { '=', '-' });
                    int start = Convert.ToInt32(rangeValues[1]);
                    int end = string.IsNullOrEmpty(rangeValues[2]) ? (int)stream.Length - 1 : Convert.ToInt32(rangeValues[2]);
                    // A start before 0, at or beyond the stream length, or after end is rejected.
                    // The ODataException is caught below and rethrown as a 500 carrying the same
                    // message.
                    if (start < 0 || start >= stream.Length || start > end)
                    {
                        throw new ODataException(HttpStatusCode.InternalServerError, "Invalid Range header");
                    }
                    // Seeking to start and cutting the length to end+1 makes the stream yield
                    // exactly bytes start through end. For "bytes=100-199" on 1000 bytes, position
                    // is 100 and length 200.
                    stream.Seek(start, System.IO.SeekOrigin.Begin);
                    stream.SetLength(Math.Min(end + 1, stream.Length));
                }
                response.StatusCode = requestHeaders != null ? HttpStatusCode.PartialContent : HttpStatusCode.OK;
                // Content is sent in 256 KB buffers after the action returns.
                response.Content = new StreamContent(stream, 256 * 1024);
                response.Content.Headers.ContentDisposition = new ContentDispositionHeaderValue("attachment");
                // The display name serves both as the attachment file name and as the key for the
                // MIME type lookup.
                var displayName = DocumentumUtility.GetDisplayName(documentumItem);
                response.Content.Headers.ContentDisposition.FileName = displayName;
                response.Content.Headers.ContentType = new MediaTypeHeaderValue(MimeTypes.Get(displayName));
                var fileSize = DocumentumUtility.GetFileSizeInBytes(documentumItem);
                // Content-Length is the full file size from the repository, or the width of the
                // requested range when a Range header was given.
                response.Content.Headers.ContentLength = requestHeaders != null ? stream.Length - stream.Position : Convert.ToInt64(fileSize);
                if (requestHeaders != null)
                {
                    // Reports the served span against the full repository size, for example "bytes
                    // 100-199/1000".
                    response.Content.Headers.ContentRange = new ContentRangeHeaderValue(stream.Position, stream.Length - 1, Convert.ToInt64(fileSize));
                }
                // This marks when the response was prepared; the body is still sent after the
                // method returns.
                downloadEndTime = DateTime.Now;
            }
            catch (Exception ex)
            {
                // Any failure while preparing the stream or headers becomes a 500 carrying the
                // original message.
                throw new ODataException(HttpStatusCode.InternalServerError, ex.Message);
            }
            try
            {
                // The item is serialized only for the event. Publishing failures are logged and
                // the response is still returned.
                var item = ds.ToOData(documentumItem, id: parentid);
                var meldaRixClient = await ShareUtility.GetMeldaRixClientAsync();
                await eventHandler.PublishConnectorDownloadEvent(meldaRixClient, mapper.Map<MeldaRix.Api.Client.Models.Item>(item), downloadStartTime, downloadEndTime, connectorType);
            }
            catch (Exception ex)
            {
                LogManager.WriteLog(LogLevel.Error, LogMessageType.Exception, "Failed to publish Download event. " + ex);
            }
            return response;
        }

        /// <summary>
        /// Hands out the upload specification for a file into the folder: the uploader of the requested method is
        /// configured for the folder and the file, and its chunk and finish URIs point back at this site.
        /// </summary>
        [WriteEnabled]
        public UploadSpecification Upload(string parentid, string method = "Standard", bool raw = false, string fileName = null, long fileSize = 0, string batchId = null, bool batchLast = false, bool canResume = false, bool startOver = false, bool unzip = false, string tool = "apiv3", bool overwrite = false, string title = null, string details = null, bool isSend = false, string sendGuid = null, string opid = null, int threadCount = 4, string responseFormat = "json", bool notify = false)
        {
            // The factory yields null for an unknown method name, which gives 400.
            var uploader = UploaderFactory.Create(method);
            if (uploader == null)
            {
                throw new ODataException(HttpStatusCode.BadRequest, "Unknown upload method: " + method);
            }
            // A false return from Configure is reported as 404.
            if (!uploader.Configure(parentid, fileName, fileSize, raw, batchId, batchLast, canResume, startOver, unzip, tool, overwrite, title, details, isSend, sendGuid, opid, threadCount, responseFormat, notify))
            {
                throw new ODataException(HttpStatusCode.NotFound, NOT_FOUND_MSG);
            }
            // The specification is built from the current request URL, so its chunk and finish
            // URIs point back at this site.
            return uploader.GetSpecification(new ODataContext(HttpContext.Current.Request.Url));
        }

        [WriteEnabled]
        public Item CheckIn(string parentid, string message = null)
        {
            throw new ODataException(HttpStatusCode.NotImplemented, "CheckIn not implemented.");
        }

        [WriteEnabled]
        public Item CheckOut(string parentid)
        {
            throw new ODataException(HttpStatusCode.NotImplemented, "CheckOut not implemented.");
        }

        [WriteEnabled]
        public Item DiscardCheckOut(string parentid)
        {
            throw new ODataException(HttpStatusCode.NotImplemented, "DiscardCheckOut not implemented.");
        }

        [WriteEnabled]
        public ODataObject Copy(string parentid, string targetid)
        {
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
        public void Send(string parentid, ODataObject parameters, string email, string subject, string body = "", bool ccSender = false, bool requireLogin = false, bool sendAnon = false, bool requireUserInfo = false, int expirationDays = 30, bool notifyOnDownload = false, bool isViewOnly = false, int maxDownloads = -1)
        {
            throw new ODataException(HttpStatusCode.NotImplemented, "Send not implemented.");
        }

        /// <summary>
        /// Returns null for a null name when nullAllowed is true. Otherwise it formats the name
        /// with FormatForFileSystem and rejects a result that ends up empty with 400. A null name
        /// with nullAllowed false gives 400 "Name is mandatory".
        /// </summary>
        protected string FormatItemName(string name, bool nullAllowed = true)
        {
            if (name == null && !nullAllowed)
            {
                throw new ODataException(HttpStatusCode.BadRequest, "Name is mandatory");
            }
            if (name != null)
            {
                name = FileUtility.FormatForFileSystem(name);
                if (name.Length == 0)
                {
                    throw new ODataException(HttpStatusCode.BadRequest, "Name must not be empty");
                }
            }

            return name;
        }

        /// <summary>
        /// Returns a new list each call with the two derived item types, Folder and File, the same
        /// two that GetInfo and GetChildren distinguish.
        /// </summary>
        public static IList<string> GetTypeCasts()
        {
             return new List<string> { "Folder", "File" };
        }
        
        /// <summary>
        /// Maps each navigation property name to the entity set it points into. Owner maps to
        /// "Users"; Parent, Children and Info map to "Items". A new dictionary is built each call.
        /// </summary>
        public static IDictionary<string, string> GetNavigationProperties()
        {
            return new Dictionary<string, string>()
            {
                {"AccessControls", "AccessControls"},
                {nameof(MeldaRix.Api.Client.Models.Item.Owner), "Users"},
                {nameof(MeldaRix.Api.Client.Models.Item.Parent), "Items"},
                {nameof(Folder.Children), "Items"},
                {nameof(Folder.Info), "Items"}
            };
        }
    }    
}
