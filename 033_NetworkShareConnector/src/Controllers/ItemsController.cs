/*
 * Exposes share items as an OData-style Web API. Almost every read and write action forwards its
 * ids, the request URI and the session's known share roots to the item service, which does the
 * work. The known roots come from the request properties. Download is handled here: it decrypts
 * the id to a path, opens the file under the impersonated identity, and streams it whole or in the
 * requested byte ranges. After a full download it tries to publish an analytics event. Upload
 * picks an uploader by method name, configures it for the target folder and returns its
 * specification.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using System.Web;
using System.Web.Http;
using AutoMapper;
using MeldaRix.Api.Models;
using MeldaRix.Libraries;
using MeldaRix.Libraries.Filters;
using MeldaRix.Libraries.Logging;
using MeldaRix.Libraries.StorageCenter;
using MeldaRix.StorageCenter.Connector.Web.Shared;
using MeldaRix.StorageCenter.Connector.Web.Shared.EventAnalytics;
using MeldaRix.StorageCenter.Connector.Web.Shared.Util;
using MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic;
using MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Cico;
using MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Items;
using MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Mappers;
using MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Util;
using MeldaRix.StorageCenter.Web.Shared.Authentication;
using MeldaRix.Api.Client;
using MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Uploaders;
using NetworkShareConnector.CICO;
using Microsoft.Extensions.Logging;

namespace NetworkShareConnector.Controllers
{
    /// <summary>
    /// The class-level attributes apply to every action below, in addition to each action's own
    /// ReadEnabled or WriteEnabled mark.
    /// </summary>
    [CustomAuthorize]
    [SetSessionCookie(false)]
    public class ItemsController : ApiController
    {
        private readonly IConnectorEventHandler _eventHandler;
        private readonly INetworkShareSerializer _ns;
        private readonly IFileUtility _fileUtility;
        private readonly IFileLockEnumeration _fileLockEnumeration;
        private readonly IAuthService _authService;
        private readonly IOnPremise _onPremise;
        private readonly IMeldaRixClientFactory _meldaRixClientFactory;
        private readonly IUploaderFactory _uploaderFactory;
        /// <summary>
        /// Not injectable: it always comes from SFClientModelMapper and converts the OData item
        /// model into the client model when the download event is published.
        /// </summary>
        private readonly IMapper _mapper;
        private readonly IItemService _itemService;
        /// <summary>
        /// Created directly rather than passed in, so even the injecting constructor cannot replace
        /// it.
        /// </summary>
        private readonly ILogger<ItemsController> _logger = new SzcLogger<ItemsController>();
        

        /// <summary>
        /// Wires the production implementations. The item service gets its own newly built
        /// collaborators, so it shares no instances with this controller's fields; for example, two
        /// separate FileLockEnumeration objects and several CICO services are created. The item
        /// service also receives an NSOnPremiseWrapper, while the controller keeps an
        /// OnPremiseWrapper.
        /// </summary>
        public ItemsController() :
            this(new ConnectorEventHandler(),
                new NetworkShareSerializer(),
                new FileUtilityWrapper(),
                new FileLockEnumeration(CicoClientWrapper.CreateCicoService(), new FileUtilityWrapper(), new SzcLogger<FileLockEnumeration>()),
                new AuthService(),
                new MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Util.OnPremiseWrapper(),
                new MeldaRixClientFactory(),
                new UploaderFactory(),
                new ItemService(
                    new ConnectorEventHandler(),
                    new NetworkShareSerializer(),
                    CicoClientWrapper.CreateCicoService(),
                    new CicoUtility(),
                    new FileUtilityWrapper(),
                    new FileLockEnumeration(CicoClientWrapper.CreateCicoService(), new FileUtilityWrapper(), new SzcLogger<FileLockEnumeration>()),
                    new AuthService(),
                    new NSOnPremiseWrapper(),
                    new MeldaRixClientFactory(),
                    new UserUtil(),
                    new InputParameterValidator()))
        {
        }

        /// <summary>
        /// Every dependency except the item service is required, and a null one throws
        /// ArgumentNullException. A null item service is instead replaced by one built from the
        /// collaborators passed here plus fresh CICO, utility and validator instances, so a caller
        /// can inject the other services and still get a working item service.
        /// </summary>
        public ItemsController(
            IConnectorEventHandler eventHandler,
            INetworkShareSerializer ns,
            IFileUtility fileUtility,
            IFileLockEnumeration fileLockEnumeration,
            IAuthService authService,
            IOnPremise onPremise,
            IMeldaRixClientFactory meldaRixClientFactory,
            IUploaderFactory uploaderFactory,
            IItemService itemService)
        {
            _eventHandler = eventHandler ?? throw new ArgumentNullException(nameof(eventHandler));
            _ns = ns ?? throw new ArgumentNullException(nameof(ns));
            _fileUtility = fileUtility ?? throw new ArgumentNullException(nameof(fileUtility));
            _fileLockEnumeration = fileLockEnumeration ?? throw new ArgumentNullException(nameof(fileLockEnumeration));
            _authService = authService ?? throw new ArgumentNullException(nameof(authService));
            _onPremise = onPremise ?? throw new ArgumentNullException(nameof(onPremise));
            _meldaRixClientFactory = meldaRixClientFactory ?? throw new ArgumentNullException(nameof(meldaRixClientFactory));
            _uploaderFactory = uploaderFactory ?? throw new ArgumentNullException(nameof(uploaderFactory));
            _mapper = SFClientModelMapper.GetMapper();
            _itemService = itemService ?? new ItemService(
                _eventHandler,
                _ns,
                CicoClientWrapper.CreateCicoService(),
                new CicoUtility(),
                _fileUtility,
                _fileLockEnumeration,
                _authService,
                new NSOnPremiseWrapper(),
                _meldaRixClientFactory,
                new UserUtil(),
                new InputParameterValidator());
        }


        /// <summary>The share roots this session knows, as ConnectorRootHandler leaves them for the request.</summary>
        private KnownRootsContainer KnownRoots => Request.Properties.TryGetValue("knownRoots", out var roots) ? roots as KnownRootsContainer : null;

        [ReadEnabled]
        public Item Get()
        {
            throw new ODataException(HttpStatusCode.NotImplemented, "Get not implemented.");
        }
        
        [ReadEnabled]
        public Item Get(String id, Boolean setRoot = false)
        {
            // KnownRoots is null when no KnownRootsContainer was stored on the request, and the
            // service receives it as is.
            return _itemService.Get(id, Request.RequestUri, KnownRoots);
        }

        [ReadEnabled]
        public Item ByPath(String path)
        {
            // Unlike the parent-relative overload, this lookup passes no known roots to the
            // service.
            return _itemService.GetByPath(path, Request.RequestUri);
        }
        
        [ReadEnabled]
        public Item ByPath(String parentid, String path)
        {
            return _itemService.GetByPath(parentid, path, Request.RequestUri, KnownRoots);
        }

        /// <summary>
        /// Create a new shared folder.
        /// </summary>
        [WriteEnabled]
        public Item CreateFolder(String parentid, Item item, Boolean overwrite = false)
        {
            return _itemService.CreateFolder(parentid, item, overwrite, Request.RequestUri, KnownRoots);
        }
        
        /// <summary>
        /// Create a new shared folder.
        /// </summary>
        [WriteEnabled]
        public Item Create(String id, Item item, Boolean overwrite = false)
        {
            // Delegates to CreateFolder, so both routes share one code path; the id here is used
            // as the parent folder of the new item.
            return CreateFolder(id, item, overwrite);
        }

        /// <summary>
        /// Retrieve information about the parent folder.
        /// </summary>
        [ReadEnabled]
        public Item GetParent(String parentid)
        {
            return _itemService.GetParent(parentid, Request.RequestUri, KnownRoots);
        }

        /// <summary>
        /// Retrieve information about all children of this folder.
        /// </summary>
        [ReadEnabled]
        public ODataFeed<Item> GetChildren(String parentid)
        {
            return _itemService.GetChildren(parentid, Request.RequestUri, KnownRoots);
        }

        [ReadEnabled]
        public ODataFeed<Item> Search(String parentid, String query, Boolean recursive = true)
        {
            // Passes no known roots to the service, and recursive defaults to true when the query
            // omits it.
            return _itemService.Search(parentid, query, recursive, Request.RequestUri);
        }

        [WriteEnabled]
        public async Task<ODataObject> Patch(String id, Item item)
        {
            return await _itemService.Update(id, item, Request.RequestUri, KnownRoots);
        }

        /// <summary>
        /// Delete a shared folder.
        /// </summary>
        [WriteEnabled]
        public async Task Delete(String id)
        {
            // Like Search and the single-argument ByPath, deletion passes no known roots to the
            // service.
            await _itemService.Delete(id, Request.RequestUri);
        }

        /// <summary>
        /// Copies a shared folder.
        /// </summary>
        [WriteEnabled]
        public async Task<ODataObject> Copy(String parentid, String targetid)
        {
            return await _itemService.Copy(parentid, targetid, Request.RequestUri, KnownRoots);
        }

        [ReadEnabled]
        public ItemInfo GetInfo(String parentid)
        {
            return _itemService.GetInfo(parentid, Request.RequestUri, KnownRoots);
        }

        /// <summary>
        /// List all breadcrumbs corresponding to specific shared folder
        /// </summary>
        [ReadEnabled]
        public ODataFeed<Item> GetBreadcrumbs(String parentid, String path = null, VRootType vroot = (VRootType)0xff)
        {
            return _itemService.GetBreadcrumbs(parentid, path, Request.RequestUri, KnownRoots);
        }

        /// <summary>
        /// Hands out the upload specification for a file into the folder: the uploader of the requested method is
        /// configured for the folder and the file, and its URIs point back at this site.
        /// </summary>
        [AcceptVerbs("GET", "POST")]
        [WriteEnabled]
        public UploadSpecification Upload(String parentid, String method = "Standard", Boolean raw = false, String fileName = null, Int64 fileSize = 0,
            String batchId = null, Boolean batchLast = false, Boolean canResume = false, Boolean startOver = false, String tool = "apiv3",
            Boolean overwrite = false, String title = null, String details = null, Boolean isSend = false, String sendGuid = null,
            String opid = null, Int32 threadCount = 4, String responseFormat = "json", Boolean notify = false)
        {
            // An unknown method name yields null from the factory and is reported as 400 Bad
            // Request before anything is configured.
            IUploader uploader = _uploaderFactory.Create(method);
            if (uploader == null)
            {
                throw new ODataException(HttpStatusCode.BadRequest, "Unknown upload method: " + method);
            }

            // Every query parameter is copied into the configuration unchanged; parentid becomes
            // SfItemId, the folder the upload targets.
            var configuration = new UploaderConfiguration()
            {
                SfItemId = parentid,
                FileName = fileName,
                FileSize = fileSize,
                Raw = raw,
                BatchId = batchId,
                IsBatchLast = batchLast,
                CanResume = canResume,
                StartOver = startOver,
                Tool = tool,
                Overwrite = overwrite,
                Title = title,
                Details = details,
                IsSend = isSend,
                SendGuid = sendGuid,
                OpId = opid,
                ThreadCount = threadCount,
                ResponseFormat = responseFormat,
                Notify = notify,
            };

            // Configure returning false is reported as 404, so a folder the uploader cannot accept
            // looks the same to the client as a missing item.
            if (!uploader.Configure(configuration))
            {
                throw new ODataException(HttpStatusCode.NotFound, "The item that you requested could not be found in the system.");
            }

            // The context carries the request URI, so the specification's URIs are built against
            // this site.
            return uploader.GetSpecification(new ODataContext(Request.RequestUri, null));
        }

        [AcceptVerbs("POST")]
        [WriteEnabled]
        public void CheckIn(String parentid, String message)
        {
            throw new ODataException(HttpStatusCode.NotImplemented, "CheckIn not implemented.");
        }

        [AcceptVerbs("POST")]
        [WriteEnabled]
        public void CheckOut(String parentid)
        {
            throw new ODataException(HttpStatusCode.NotImplemented, "CheckOut not implemented.");
        }

        [WriteEnabled]
        public Item DiscardCheckOut(String parentid)
        {
            throw new ODataException(HttpStatusCode.NotImplemented, "DiscardCheckOut not implemented.");
        }

        [WriteEnabled]
        public ODataFeed<Item> Stream(String parentid, Boolean includeDeleted = false)
        {
            throw new ODataException(HttpStatusCode.NotImplemented, "Stream not implemented.");
        }

        [ReadEnabled]
        public async Task<HttpResponseMessage> Download(String parentid, Boolean redirect = true)
        {
            // The item id is an encrypted path; it is decrypted once, and that one path is used
            // for the metadata, the file stream and the analytics event.
            string decryptedPath = _fileUtility.GetDecryptedFolderPathById(parentid);

            // sfItem supplies the name used for the MIME type and the attachment file name, and it
            // is the entry reported in the event.
            var sfItem = _fileUtility.Get(decryptedPath);

            // With redirect=false no file is opened. The client gets a specification whose
            // DownloadUrl is this request's path forced to https with the query string dropped, so
            // a follow-up request to it uses the default redirect=true and streams the file.
            if (!redirect)
            {
                var spec = new DownloadSpecification()
                {
                    DownloadUrl = new Uri(Request.RequestUri.GetLeftPart(UriPartial.Path).Replace("http://", "https://"))
                };
                return Request.CreateResponse(spec);
            }

            // startTime is taken before the file is opened, so the event's duration covers opening
            // the file and building the response, but not sending the body, which happens after
            // this method returns.
            DateTime startTime = DateTime.Now;
            // The file is opened inside RunImpersonated, so share access is checked against the
            // impersonated identity. FileShare.ReadWrite lets the download proceed while other
            // processes hold the file open for writing. The stream then belongs to the response
            // content, which disposes it with the response.
            var (response, useResponse) = _authService.RunImpersonated(() =>
            {        
                var fStream = new FileStream(decryptedPath, System.IO.FileMode.Open, FileAccess.Read, FileShare.ReadWrite);

                // A Range header produces 206 Partial Content holding only the requested byte
                // ranges. An unsatisfiable range raises InvalidByteRangeException from the
                // ByteRangeStreamContent constructor, and that becomes 400 Bad Request.
                if (Request.Headers.Range != null)
                {
                    try
                    {
                        HttpResponseMessage res = Request.CreateResponse(HttpStatusCode.PartialContent);
                        res.Content = new ByteRangeStreamContent(fStream, Request.Headers.Range,
                            MimeTypes.Get(sfItem.Name));
                        // The true flag marks the response as partial, so the caller returns it at
                        // once without publishing an event.
                        return (res, true);
                    }
                    catch (InvalidByteRangeException ex)
                    {
                        throw new ODataException(HttpStatusCode.BadRequest, "Invalid Range header" + ex.Message);
                    }
                }
                
                var fullResponse = new HttpResponseMessage(HttpStatusCode.OK);
                // Without a range the whole file is streamed with a 262144-byte (256 KiB) buffer,
                // as an attachment named after the file, with the MIME type derived from that
                // name.
                fullResponse.Content = new StreamContent(fStream, 262144);
                fullResponse.Content.Headers.ContentDisposition = new ContentDispositionHeaderValue("attachment")
                {
                    FileName = sfItem.Name
                };
                fullResponse.Content.Headers.ContentType = new MediaTypeHeaderValue(MimeTypes.Get(sfItem.Name));

                return (fullResponse, false);
            });

            // Partial responses return here, so range requests such as resumed downloads never
            // publish analytics; only full downloads do.
            if (useResponse)
                return response;

            //try to publish the download event, but be tolerant of failure.
            try
            {
                DateTime endTime = DateTime.Now;
                // Any failure while publishing, including the client lookup and the model mapping,
                // is logged as a warning, and the file response is still returned.
                await CommenceDownloadAnalyticEvent(sfItem, startTime, endTime, Request.RequestUri);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to publish download event.");
            }
            
            return response;
        }

        [WriteEnabled]
        public Item CreateNote(String parentid, Note note)
        {
            throw new ODataException(HttpStatusCode.NotImplemented, "Note not implemented.");
        }

        [WriteEnabled]
        public Item CreateLink(String parentid, Link link)
        {
            throw new ODataException(HttpStatusCode.NotImplemented, "Link not implemented.");
        }

        [WriteEnabled]
        public SymbolicLink CreateSymbolicLink(String parentid, SymbolicLink symlink, Boolean overwrite = false)
        {
            throw new ODataException(HttpStatusCode.NotImplemented, "SymbolicLink not implemented.");
        }

        [WriteEnabled]
        public Item PatchLink(String id, Link link, Boolean notify = false)
        {
            throw new ODataException(HttpStatusCode.NotImplemented, "PatchLink not implemented.");
        }

        [WriteEnabled]
        public Item PatchNote(String id, Note note, Boolean notify = false)
        {
            throw new ODataException(HttpStatusCode.NotImplemented, "PatchNote not implemented.");
        }

        [WriteEnabled]
        public Item PatchSymbolicLink(String id, SymbolicLink symlink)
        {
            throw new ODataException(HttpStatusCode.NotImplemented, "PatchSymbolicLink not implemented.");
        }

        [ReadEnabled]
        public HttpResponseMessage GetThumbnail(String parentid, Int32 size = 75)
        {
            throw new ODataException(HttpStatusCode.NotImplemented, "Thumbnail not implemented.");
        }

        [AcceptVerbs("POST")]
        [ReadEnabled]
        public void Send(String parentid, ODataObject parameters, String email, String subject, String body = "", Boolean ccSender = false,
            Boolean requireLogin = false, Boolean sendAnon = false, Boolean requireUserInfo = false, Int32 expirationDays = 30,
            Boolean notifyOnDownload = false, Boolean isViewOnly = false, Int32 maxDownloads = -1)
        {
            throw new ODataException(HttpStatusCode.NotImplemented, "Send not implemented.");
        }

        [ReadEnabled]
        public String Decrypt()
        {
            string data = HttpContext.Current.Request["id"];            
            string key = this._onPremise.GetEncryptionKey();

            return _onPremise.DecryptKeyAES(data, key);

        }

        /// <summary>
        /// Resolves the client and user, converts the file system entry into an OData item for the
        /// request URI, and maps it to the client model. It then publishes a download event tagged
        /// CIFS with the measured start and end times.
        /// </summary>
        private async Task CommenceDownloadAnalyticEvent(FileSystemInfo sfItem, DateTime startTime, DateTime endTime, Uri requestUri)
        {

            (var meldaRixClient, var user) = await _meldaRixClientFactory.GetMeldaRixClientDetailsAsync(false);

            Item odataItem = _ns.ToOData(sfItem, requestUri);

            await _eventHandler.PublishConnectorDownloadEvent(meldaRixClient,
                _mapper.Map<MeldaRix.Api.Client.Models.Item>(odataItem),
                startTime,
                endTime,
                "CIFS",
                user);
        }

        /// <summary>
        /// Returns a fresh list on each call, so a caller may change it without affecting others;
        /// it holds the five item type names this controller declares.
        /// </summary>
        public static IList<string> GetTypeCasts()
        {
            IList<string> casts = new List<string>()
            {
                "Folder",
                "File",
                "Link",
                "Note",
                "SymbolicLink"
            };

            return casts;
        }

        /// <summary>
        /// Maps each item navigation property to the entity set it resolves to: Parent, Children,
        /// Thumbnail, Breadcrumbs and Info lead back to Items, and Owner leads to Users. A new
        /// dictionary is built on every call.
        /// </summary>
        public static IDictionary<string, string> GetNavigationProperties()
        {
            IDictionary<string, string> properties = new Dictionary<string, string>()
            {
                ["AccessControls"] = "AccessControls",
                ["Owner"] = "Users",
                ["Parent"] = "Items",
                ["Children"] = "Items",
                ["Thumbnail"] = "Items",
                ["Breadcrumbs"] = "Items",
                ["Info"] = "Items",
                ["FileLock"] = "FileLock",
            };

            return properties;
        }
    }
}
