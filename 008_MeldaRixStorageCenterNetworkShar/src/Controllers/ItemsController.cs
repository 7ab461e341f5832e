/*
 * Serves the v3 Items HTTP endpoints over files reached by local or share paths. Every action
 * requires the CIFS authentication scheme and a feature filter, and the actions that change data
 * also set AllowReadOnly = false. Most actions turn the encoded request URL into an absolute Uri
 * and read an optional KnownRootsContainer from HttpContext.Items. They then hand both to the item
 * service, which builds the OData result. Download and Upload do their own work here. Download
 * resolves an id to a path, streams the file under impersonation, and publishes an analytics event
 * for full downloads. Upload validates the request, picks an uploader by method and returns that
 * uploader's specification as JSON.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Claims;
using System.Threading.Channels;
using System.Threading.Tasks;
using AutoMapper;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using MeldaRix.Api.Client;
using MeldaRix.Api.Models;
using MeldaRix.Libraries.Common;
using MeldaRix.Libraries.StorageCenter;
using MeldaRix.StorageCenter.Connector.Web.Shared;
using MeldaRix.StorageCenter.Connector.Web.Shared.EventAnalytics;
using MeldaRix.StorageCenter.Connector.Web.Shared.Util;
using MeldaRix.StorageCenter.Common.Extensions;
using MeldaRix.StorageCenter.NetworkShareConnector.Attributes;
using MeldaRix.StorageCenter.NetworkShareConnector.Authentication;
using MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic;
using MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Items;
using MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Mappers;
using MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Resources;
using MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Uploaders;
using MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Util;
using MeldaRix.StorageCenter.NetworkShareConnector.Models;
using MeldaRix.StorageCenter.Web.Shared;
using MeldaRix.StorageCenter.Web.Shared.Authentication;
using MeldaRix.StorageCenter.Web.Shared.Extensions;
using MeldaRix.StorageCenter.Web.Shared.HttpContextUtils;
using IResult = Microsoft.AspNetCore.Http.IResult;

namespace MeldaRix.StorageCenter.NetworkShareConnector.Controllers;

[ApiController]
public class ItemsController : ControllerBase
{
    #region Private Variables

    /// <summary>
    /// Used only by the download analytics helper, together with the serializer and client factory
    /// below.
    /// </summary>
    private readonly IConnectorEventHandler _eventHandler;
    private readonly INetworkShareSerializer _networkShareSerializer;
    /// <summary>
    /// Resolves encoded ids to decrypted paths and validates file names; used directly only by
    /// Download and Upload, while the other actions go through the item service.
    /// </summary>
    private readonly IFileUtility _fileUtility;
    /// <summary>
    /// Used only by Download, which opens the file stream inside its RunImpersonated delegate.
    /// </summary>
    private readonly IAuthService _authService;
    private readonly IMeldaRixClientFactory _meldaRixClientFactory;
    /// <summary>
    /// Chooses the upload implementation by the request's method string.
    /// </summary>
    private readonly IUploaderFactory _uploaderFactory;
    private readonly IItemService _itemService;

    /// <summary>
    /// Not injected: the constructor builds it from SFClientModelMapper.GetMapper(), so tests
    /// cannot swap it through the constructor.
    /// </summary>
    private readonly IMapper _mapper;

    /// <summary>
    /// Written to only when publishing a download event fails.
    /// </summary>
    private readonly ILogger<ItemsController> _logger;

    #endregion

    #region Constructors;
    /// <summary>
    /// Each injected dependency is null-checked so a misconfigured container fails when the
    /// controller is built rather than midway through a request.
    /// </summary>
    public ItemsController(
        IConnectorEventHandler eventHandler,
        INetworkShareSerializer networkShareSerializer,
        IFileUtility fileUtility,
        IAuthService authService,
        IMeldaRixClientFactory meldaRixClientFactory,
        IUploaderFactory uploaderFactory,
        IItemService itemService,
        ILogger<ItemsController> logger
    )
    {
        _eventHandler = eventHandler ?? throw new ArgumentNullException(nameof(eventHandler));
        _networkShareSerializer = networkShareSerializer ?? throw new ArgumentNullException(nameof(networkShareSerializer));
        _fileUtility = fileUtility ?? throw new ArgumentNullException(nameof(fileUtility));
        _authService = authService ?? throw new ArgumentNullException(nameof(authService));
        _meldaRixClientFactory = meldaRixClientFactory ?? throw new ArgumentNullException(nameof(meldaRixClientFactory));
        _uploaderFactory = uploaderFactory ?? throw new ArgumentNullException(nameof(uploaderFactory));
        _itemService = itemService ?? throw new ArgumentNullException(nameof(itemService));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));

        // Download events use this mapper to convert the serialized OData item into the client
        // model type.
        _mapper = SFClientModelMapper.GetMapper();
    }
    #endregion

    #region GET
    [CifsAuthorize(AuthenticationSchemes = CifsAuthenticationDefaults.AuthenticationScheme)]
    [FeatureFilter]
    [HttpGet]
    [Route("~/v3/Items")]
    public Item Get()
    {
        throw new ODataException(HttpStatusCode.NotImplemented, "Get not implemented.");
    }

    [CifsAuthorize(AuthenticationSchemes = CifsAuthenticationDefaults.AuthenticationScheme)]
    [FeatureFilter]
    [HttpGet]
    [Route("~/v3/Items({id})")]
    public Item Get(string id, bool setRoot = false)
    {
        // GetEncodedUrl gives the full scheme, host, path and query; the item service receives it
        // as a Uri to build links in its results.
        string requestUrl = HttpContext.Request.GetEncodedUrl();
        Uri requestUri = new(requestUrl);
        // The as cast yields null when the entry is missing or is not a KnownRootsContainer, so
        // the service must accept null roots.
        KnownRootsContainer? knownRoots = HttpContext.Items["knownRoots"] as KnownRootsContainer;

        Item item = _itemService.Get(id, requestUri, knownRoots);
        // With setRoot the fetched item also becomes a root reference whose item path is "/" and
        // whose symbolic-link parent is this request's Uri.
        if (setRoot)
        {
            RemoteReference rootRef = new()
            {
                ItemIdPath = "/",
                ChildItemId = item.Id,
                SymbolicLinkId = string.Empty,
                SymbolicLinkParent = requestUri
            };
            // The cookie is only stored under the "rootCookie" key of the request items, not
            // written to the response here; IDictionary.Add throws if that key is already present
            // in the same request. Its name is "sfroot" plus the item id, so each root item gets
            // its own cookie. It is Secure, scoped to the app's PathBase, and expires one day
            // after local now.
            HttpContext.Items.Add("rootCookie", new ResponseCookie
            {
                Name = "sfroot" + item.Id,
                Value = rootRef.Encode(),
                Secure = true,
                Expires = DateTime.Now.AddDays(1),
                Path = HttpContext.Request.PathBase
            });
        }

        return item;
    }

    [CifsAuthorize(AuthenticationSchemes = CifsAuthenticationDefaults.AuthenticationScheme)]
    [FeatureFilter]
    [HttpGet]
    [Route("~/v3/Items/ByPath")]
    public Item? ByPath(string path)
    {
        // The static path check runs before any URI or service work, so a disallowed path is
        // answered with 403 and never reaches the item service.
        if (!FileUtility.CheckIfPathAllowed(path))
        {
            throw new ODataException(HttpStatusCode.Forbidden, "Path not allowed.");
        }

        string requestUrl = HttpContext.Request.GetEncodedUrl();
        Uri requestUri = new(requestUrl);

        return _itemService.GetByPath(path, requestUri);
    }

    [CifsAuthorize(AuthenticationSchemes = CifsAuthenticationDefaults.AuthenticationScheme)]
    [FeatureFilter]
    [HttpGet]
    [Route("~/v3/Items({parentid})/ByPath")]
    public Item? ByPath(string parentid, string path)
    {
        string requestUrl = HttpContext.Request.GetEncodedUrl();
        Uri requestUri = new(requestUrl);
        KnownRootsContainer? knownRoots = HttpContext.Items["knownRoots"] as KnownRootsContainer;

        return _itemService.GetByPath(parentid, path, requestUri, knownRoots);
    }

    [CifsAuthorize(AuthenticationSchemes = CifsAuthenticationDefaults.AuthenticationScheme)]
    [FeatureFilter(AllowReadOnly = false)]
    [HttpPost]
    [Route("~/v3/Items({parentid})/Folder")]
    public Item? CreateFolder(string parentid, Item item, bool overwrite = false)
    {
        string requestUrl = HttpContext.Request.GetEncodedUrl();
        Uri requestUri = new(requestUrl);
        KnownRootsContainer? knownRoots = HttpContext.Items["knownRoots"] as KnownRootsContainer;

        return _itemService.CreateFolder(parentid, item, overwrite, requestUri, knownRoots);
    }

    [CifsAuthorize(AuthenticationSchemes = CifsAuthenticationDefaults.AuthenticationScheme)]
    [FeatureFilter]
    [Route("~/v3/Items({parentid})/Parent")]
    [HttpGet]
    public Item? GetParent(string parentid)
    {
        string requestUrl = HttpContext.Request.GetEncodedUrl();
        Uri requestUri = new(requestUrl);
        KnownRootsContainer? knownRoots = HttpContext.Items["knownRoots"] as KnownRootsContainer;

        Item item = _itemService.GetParent(parentid, requestUri, knownRoots);
        // The service signals a missing parent with null; it is turned into a 404 here rather than
        // returned as an empty body.
        if (item == null)
        {
            throw new ODataException(HttpStatusCode.NotFound, "Item does not have a parent");
        }

        return item;
    }

    [CifsAuthorize(AuthenticationSchemes = CifsAuthenticationDefaults.AuthenticationScheme)]
    [FeatureFilter]
    [Route("~/v3/Items({parentId})/Children")]
    [HttpGet]
    public ODataFeed<Item> GetChildren(string parentid)
    {
        string requestUrl = HttpContext.Request.GetEncodedUrl();
        Uri requestUri = new(requestUrl);
        KnownRootsContainer? knownRoots = HttpContext.Items["knownRoots"] as KnownRootsContainer;

        return _itemService.GetChildren(parentid, requestUri, knownRoots);
    }

    [CifsAuthorize(AuthenticationSchemes = CifsAuthenticationDefaults.AuthenticationScheme)]
    [FeatureFilter]
    [Route("~/v3/Items({parentid})/Search")]
    [HttpGet]
    public ODataFeed<Item> Search(
        string parentid,
        string query,
        bool recursive = true
    )
    {
        string requestUrl = HttpContext.Request.GetEncodedUrl();
        Uri requestUri = new(requestUrl);

        return _itemService.Search(parentid, query, recursive, requestUri);
    }

    #endregion

    #region PATCH
    [CifsAuthorize(AuthenticationSchemes = CifsAuthenticationDefaults.AuthenticationScheme)]
    [FeatureFilter(AllowReadOnly = false)]
    [Route("~/v3/Items({id})")]
    [HttpPatch]
    public async Task<ODataObject> Patch(string id, Item item)
    {
        string requestUrl = HttpContext.Request.GetEncodedUrl();
        Uri requestUri = new(requestUrl);
        KnownRootsContainer? knownRoots = HttpContext.Items["knownRoots"] as KnownRootsContainer;

        // The PATCH body is forwarded as is; the service decides which fields it applies.
        return await _itemService.Update(id, item, requestUri, knownRoots);
    }
    #endregion

    #region DELETE
    [CifsAuthorize(AuthenticationSchemes = CifsAuthenticationDefaults.AuthenticationScheme)]
    [FeatureFilter(AllowReadOnly = false)]
    [Route("~/v3/Items({id})")]
    [HttpDelete]
    public async Task<IResult> Delete(string id)
    {
        string requestUrl = HttpContext.Request.GetEncodedUrl();
        Uri requestUri = new(requestUrl);

        // Any exception from the service propagates; the 204 below is returned only after the
        // delete completes.
        await _itemService.Delete(id, requestUri);

        return ApiResult.NoContent();
    }
    #endregion

    #region POST
    [CifsAuthorize(AuthenticationSchemes = CifsAuthenticationDefaults.AuthenticationScheme)]
    [FeatureFilter(AllowReadOnly = false)]
    [Route("~/v3/Items({parentid})/Copy")]
    [HttpPost]
    public async Task<ODataObject> Copy(string parentid, string targetid)
    {
        string requestUrl = HttpContext.Request.GetEncodedUrl();
        Uri requestUri = new(requestUrl);
        KnownRootsContainer? knownRoots = HttpContext.Items["knownRoots"] as KnownRootsContainer;

        // Copies the item named by parentid to targetid; both ids are forwarded unchanged along
        // with the known roots.
        return await _itemService.Copy(parentid, targetid, requestUri, knownRoots);
    }

    [CifsAuthorize(AuthenticationSchemes = CifsAuthenticationDefaults.AuthenticationScheme)]
    [FeatureFilter]
    [Route("~/v3/Items({parentid})/Info")]
    [HttpGet]
    public ItemInfo GetInfo(string parentid)
    {
        string requestUrl = HttpContext.Request.GetEncodedUrl();
        Uri requestUri = new(requestUrl);
        KnownRootsContainer? knownRoots = HttpContext.Items["knownRoots"] as KnownRootsContainer;

        return _itemService.GetInfo(parentid, requestUri, knownRoots);
    }

    [CifsAuthorize(AuthenticationSchemes = CifsAuthenticationDefaults.AuthenticationScheme)]
    [FeatureFilter]
    [Route("~/v3/Items({parentid})/Breadcrumbs")]
    [HttpGet]
    public ODataFeed<Item> GetBreadcrumbs(
        string parentid,
        string? path = null, 
        VRootType vroot = (VRootType)255
    )
    {
        string requestUrl = HttpContext.Request.GetEncodedUrl();
        Uri requestUri = new(requestUrl);
        KnownRootsContainer? knownRoots = HttpContext.Items["knownRoots"] as KnownRootsContainer;

        // Only parentid and path reach the service; the vroot argument is accepted but not
        // forwarded.
        return _itemService.GetBreadcrumbs(parentid, path, requestUri, knownRoots);
    }

    [CifsAuthorize(AuthenticationSchemes = CifsAuthenticationDefaults.AuthenticationScheme)]
    [FeatureFilter]
    [Route("~/v3/Items({parentid})/Download")]
    [HttpGet]
    public async Task<IResult> Download(
        string parentid, 
        bool redirect = true
    )
    {
        string requestUrl = HttpContext.Request.GetEncodedUrl();
        Uri requestUri = new(requestUrl);
 
        // The id is decoded to a real path first, and the file info is read before the redirect
        // branch.
        string actualPath = _fileUtility.GetDecryptedFolderPathById(parentid);
       
        FileSystemInfo sfItem = _fileUtility.Get(actualPath);
        
        // With redirect=false no file is opened; the caller instead gets JSON naming this same
        // endpoint as the download URL.
        if (!redirect)
        {
            DownloadSpecification downloadSpecification = new()
            {
                DownloadUrl = new Uri(requestUri.GetLeftPart(UriPartial.Path).Replace("http://", "https://"))
            };

            return ApiResult.Ok(SafeJsonConverter.Serialize(downloadSpecification), "application/json");
        }

        // The start time is taken before impersonation and stream setup, so the event's duration
        // covers opening the file.
        DateTime startTime = DateTime.Now;

        // The tuple carries the result and whether it is a range response; that flag decides below
        // whether analytics are sent.
        var (result, isPartialContent) = _authService.RunImpersonated(
            () =>
            {
                // FileShare.ReadWrite lets other processes keep reading and writing the file while
                // it is open here. The stream is handed to the result, not disposed in this
                // method.
                FileStream thisStream = new FileStream(actualPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);

                // Any non-empty Range header switches to a partial-content result with a MIME type
                // derived from the file name.
                if (HttpContext.Request.Headers["Range"].FirstOrDefault().HasValue())
                {
                    try
                    {
                        return (ApiResult.PartialContent(thisStream, MimeTypes.Get(sfItem.Name)), true);
                    }
                    catch (InvalidByteRangeException ex)
                    {
                        // A malformed byte range becomes a 400 instead of an unhandled error.
                        throw new ODataException(HttpStatusCode.BadRequest, ("Invalid Range header" + ex.Message));
                    }
                }

                // Without a Range header the whole file is returned, using its name for both the
                // MIME lookup and the download file name.
                return (ApiResult.File(thisStream, MimeTypes.Get(sfItem.Name), sfItem.Name), false);
            });

        // Only full downloads are reported, so a client fetching a file in many ranged requests
        // does not produce one event per range.
        if (!isPartialContent)
        {
            try
            {
                // The end time is read once the result object exists, not after the bytes have
                // been sent.
                DateTime endTime = DateTime.Now;
                await CommenceDownloadAnalyticEvent(sfItem, startTime, endTime, requestUri);
            }
            catch (Exception ex)
            {
                // Publish failures are logged and swallowed so the file is still returned to the
                // caller.
                _logger.LogWarning(exception: ex, message: "Failed to publish download event.");
            }
        }

        return result;
    }

    [CifsAuthorize(AuthenticationSchemes = CifsAuthenticationDefaults.AuthenticationScheme)]
#pragma warning disable
    [FeatureFilter(AllowReadOnly = false)]
#pragma warning restore
    [Route("~/v3/Items({parentid})/Upload")]
    [HttpGet]
    [HttpPost]
    public IResult Upload(
        string parentid,
        string method = "Standard",
        bool raw = false,
        string fileName = null,
        long fileSize = 0,
        string batchId = null,
        bool batchLast = false,
        bool canResume = false,
        bool startOver = false,
        string tool = "apiv3",
        bool overwrite = false,
        string title = null,
        string details = null,
        bool isSend = false,
        string sendGuid = null,
        string opid = null,
        int threadCount = 4,
        string responseFormat = "json",
        bool notify = false,
        string baseFileId = null
    )
    {
        string requestUrl = HttpContext.Request.GetEncodedUrl();
        Uri requestUri = new(requestUrl);

        // All query values are collected into one request object; its FileName and BaseFileId
        // drive the checks below, and its other fields are copied into the uploader configuration.
        ItemUploadRequest uploadRequest = new(
                parentId: parentid,
                method: method,
                raw: raw,
                fileName: fileName,
                fileSize: fileSize,
                batchId: batchId,
                batchLast: batchLast,
                canResume: canResume,
                startOver: startOver,
                tool: tool,
                overwrite: overwrite,
                title: title,
                details: details,
                isSend: isSend,
                sendGuid: sendGuid,
                opId: opid,
                threadCount: threadCount,
                responseFormat: responseFormat,
                notify: notify,
                baseFileId: baseFileId
                );

        // An invalid name is rejected with 400 before any id decoding or uploader creation.
        if (!_fileUtility.IsValidFilename(uploadRequest.FileName))
        {
            return ApiResult.BadRequest("The file name '" + uploadRequest.FileName + "' contains invalid characters. Please use a different name.");
        }

        // When a base file id is given, the upload must target that same file. The decrypted id of
        // parent plus file name is compared with the decrypted path of the base id.
        if (!string.IsNullOrEmpty(uploadRequest.BaseFileId))
        {
            var sfDecryptedFileName = _fileUtility.GetDecryptedFileId(uploadRequest.ParentId, uploadRequest.FileName);
            var decryptedBaseFileName = _fileUtility.GetDecryptedFolderPathById(uploadRequest.BaseFileId);

            // A conflict is raised only when both values are non-blank and differ ignoring case.
            // For example, ".../docs/Report.TXT" against ".../docs/report.txt" passes, whereas
            // ".../docs/other.txt" gives 409. If either value is blank, no check is made.
            if (!string.IsNullOrWhiteSpace(sfDecryptedFileName) &&
                !string.IsNullOrWhiteSpace(decryptedBaseFileName) &&
                !string.Equals(decryptedBaseFileName, sfDecryptedFileName, StringComparison.OrdinalIgnoreCase))
            {
                // The message template gets the base id as its first argument and the decrypted
                // target name as its second; the FileConflict reason lets clients tell this 409
                // apart from other conflicts.
                var message = string.Format(AppResources.ErrFileUploadConflict, uploadRequest.BaseFileId, sfDecryptedFileName);
                    throw new ODataException(
                    HttpStatusCode.Conflict,
                    message,
                    null,
                    reason: ExceptionReason.FileConflict);
            }
        }

        // The method string (default "Standard") selects the implementation; the factory decides
        // what happens for an unknown method.
        IUploader uploader = _uploaderFactory.Create(uploadRequest.Method);

        // This mirrors the request fields one to one; BaseFileId is not part of the configuration
        // and only serves the conflict check above.
        var configuration = new UploaderConfiguration()
        {
            SfItemId = uploadRequest.ParentId,
            FileName = uploadRequest.FileName,
            FileSize = uploadRequest.FileSize,
            Raw = uploadRequest.Raw,
            BatchId = uploadRequest.BatchId,
            IsBatchLast = uploadRequest.BatchLast,
            CanResume = uploadRequest.CanResume,
            StartOver = uploadRequest.StartOver,
            Tool = uploadRequest.Tool,
            Overwrite = uploadRequest.Overwrite,
            Title = uploadRequest.Title,
            Details = uploadRequest.Details,
            IsSend = uploadRequest.IsSend,
            SendGuid = uploadRequest.SendGuid,
            OpId = uploadRequest.OpId,
            ThreadCount = uploadRequest.ThreadCount,
            ResponseFormat = uploadRequest.ResponseFormat,
            Notify = uploadRequest.Notify,
        };

        // A false from Configure is reported as 404, not as a validation error.
        if (!uploader.Configure(configuration))
        {
            return ApiResult.NotFound();
        }

        // The request Uri is the only context the uploader receives for building the URLs in its
        // specification.
        var odataContext = new ODataContext(requestUri, null);

        // The specification is serialized here and returned as JSON, regardless of the
        // responseFormat value the client passed.
        return ApiResult.Ok(
            SafeJsonConverter.Serialize(
                uploader.GetSpecification(odataContext)),
            "application/json");
    }

    [CifsAuthorize(AuthenticationSchemes = CifsAuthenticationDefaults.AuthenticationScheme)]
    [FeatureFilter(AllowReadOnly = false)]
    [Route("~/v3/Items({parentid})/CheckIn")]
    [HttpPost]
    public void CheckIn(string parentid, string message)
    {
        throw new ODataException(HttpStatusCode.NotImplemented, "CheckIn not implemented.");
    }

    [CifsAuthorize(AuthenticationSchemes = CifsAuthenticationDefaults.AuthenticationScheme)]
    [FeatureFilter(AllowReadOnly = false)]
    [Route("~/v3/Items({parentid})/CheckOut")]
    [HttpPost]
    public void CheckOut(string parentid)
    {
        throw new ODataException(HttpStatusCode.NotImplemented, "CheckOut not implemented.");
    }

    [CifsAuthorize(AuthenticationSchemes = CifsAuthenticationDefaults.AuthenticationScheme)]
    [FeatureFilter(AllowReadOnly = false)]
    [Route("~/v3/Items({parentid})/DiscardCheckOut")]
    [HttpPost]
    public Item DiscardCheckOut(string parentid)
    {
        throw new ODataException(HttpStatusCode.NotImplemented, "DiscardCheckOut not implemented.");
    }

    [CifsAuthorize(AuthenticationSchemes = CifsAuthenticationDefaults.AuthenticationScheme)]
    [FeatureFilter(AllowReadOnly = false)]
    [Route("~/v3/Items({parentid})/Stream")]
    [HttpGet]
    public ODataFeed<MeldaRix.Api.Models.Item> Stream(string parentid, bool includeDeleted = false)
    {
        throw new ODataException(HttpStatusCode.NotImplemented, "Stream not implemented.");
    }

    [CifsAuthorize(AuthenticationSchemes = CifsAuthenticationDefaults.AuthenticationScheme)]
    [FeatureFilter(AllowReadOnly = false)]
    [Route("~/v3/Items({parentid})/Note")]
    [HttpPost]
    public Item CreateNote(string parentid, Note note)
    {
        throw new ODataException(HttpStatusCode.NotImplemented, "Note not implemented.");
    }

    [CifsAuthorize(AuthenticationSchemes = CifsAuthenticationDefaults.AuthenticationScheme)]
    [FeatureFilter(AllowReadOnly = false)]
    [Route("~/v3/Items({parentid})/Link")]
    [HttpPost]
    public Item CreateLink(string parentid, Link link)
    {
        throw new ODataException(HttpStatusCode.NotImplemented, "Link not implemented.");
    }

    [CifsAuthorize(AuthenticationSchemes = CifsAuthenticationDefaults.AuthenticationScheme)]
    [FeatureFilter(AllowReadOnly = false)]
    [Route("~/v3/Items({parentid})/SymbolicLink")]
    [HttpPost]
    public SymbolicLink CreateSymbolicLink(string parentid, SymbolicLink symlink, bool overwrite = false)
    {
        throw new ODataException(HttpStatusCode.NotImplemented, "SymbolicLink not implemented.");
    }

    [CifsAuthorize(AuthenticationSchemes = CifsAuthenticationDefaults.AuthenticationScheme)]
    [FeatureFilter(AllowReadOnly = false)]
    [Route("~/v3/Items/Link({id})")]
    [HttpPatch]
    public Item PatchLink(string id, Link link, bool notify = false)
    {
        throw new ODataException(HttpStatusCode.NotImplemented, "PatchLink not implemented.");
    }

    [CifsAuthorize(AuthenticationSchemes = CifsAuthenticationDefaults.AuthenticationScheme)]
    [FeatureFilter(AllowReadOnly = false)]
    [Route("~/v3/Items/Note({id})")]
    [HttpPatch]
    public Item PatchNote(string id, Note note, bool notify = false)
    {
        throw new ODataException(HttpStatusCode.NotImplemented, "PatchNote not implemented.");
    }

    [CifsAuthorize(AuthenticationSchemes = CifsAuthenticationDefaults.AuthenticationScheme)]
    [FeatureFilter(AllowReadOnly = false)]
    [Route("~/v3/Items/SymbolicLink({id})")]
    [HttpPatch]
    public Item PatchSymbolicLink(string id, SymbolicLink symlink)
    {
        throw new ODataException(HttpStatusCode.NotImplemented, "PatchSymbolicLink not implemented.");
    }

    [CifsAuthorize(AuthenticationSchemes = CifsAuthenticationDefaults.AuthenticationScheme)]
    [FeatureFilter]
    [Route("~/v3/Items({parentid})/Thumbnail")]
    [HttpGet]
    [HttpHead]
    public HttpResponseMessage GetThumbnail(string parentid, int size = 75)
    {
        throw new ODataException(HttpStatusCode.NotImplemented, "Thumbnail not implemented.");
    }
    #endregion

    #region private methods
    /// <summary>
    /// Fetches the client and user details first, then serializes the file info into an OData item
    /// for this request, maps it to the client's item model, and publishes it with the timing
    /// window. Every exception reaches the catch in Download.
    /// </summary>
    private async Task CommenceDownloadAnalyticEvent(FileSystemInfo sfItem, DateTime startTime, DateTime endTime, Uri requestUri)
    {
        // The client is requested without the zone user. The user details returned with it identify
        // who downloaded the file in the event, which is tagged with the "CIFS" source.
        var (client, userDetails) = await _meldaRixClientFactory.GetMeldaRixClientDetailsAsync(useZoneUser: false);
        // The request Uri lets the serializer build the item's links the same way the GET actions
        // do.
        var odataSfItem = _networkShareSerializer.ToOData(sfItem, requestUri);
        // The mapper bridges the connector's OData item type and the client model type that the
        // event handler expects.
        await _eventHandler.PublishConnectorDownloadEvent(client, _mapper.Map<Api.Client.Models.Item>(odataSfItem), startTime, endTime, "CIFS", userDetails);
    }
    #endregion
}
