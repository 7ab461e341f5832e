/*
 * Base class for file upload handlers. After an upload, it builds the JSON "item" response and
 * publishes a connector upload event for each uploaded item. Each item is mapped to an OData model
 * with its URL rewritten to v3, converted to a client model, and sent through the event handler
 * with a client and user from the factory. A failure to publish one item is logged and does not
 * stop the rest or fail the upload. The helpers wrap results in FileUploadResponse objects.
 */
#nullable enable
using AutoMapper;
using MeldaRix.Api.Client;
using MeldaRix.Api.Client.Models;
using MeldaRix.Api.Models;
using MeldaRix.Libraries.RemoteStorage;
using MeldaRix.StorageCenter.Connector.Web.Shared;
using MeldaRix.StorageCenter.Connector.Web.Shared.EventAnalytics;
using MeldaRix.StorageCenter.Connector.Web.Shared.Util;
using MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic;
using MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Mappers;
using MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Util;
using MeldaRix.StorageCenter.NetworkShareConnector.Models;
using MeldaRix.StorageCenter.Web.Shared.ApiCommon;

namespace MeldaRix.StorageCenter.NetworkShareConnector.Services;

public abstract class BaseUploadHandler
{
    private readonly IMeldaRixClientFactory _meldaRixClientFactory;
    private readonly INetworkShareSerializer _networkShareSerializer;
    private readonly IConnectorEventHandler _eventHandler;

    protected ILogger Logger => _logger;
    private readonly ILogger _logger;

    protected BaseUploadHandler(IMeldaRixClientFactory meldaRixClientFactory,
                          INetworkShareSerializer networkShareSerializer,
                          IConnectorEventHandler eventHandler,
                          ILogger logger)
    {
        _meldaRixClientFactory = meldaRixClientFactory ?? throw new ArgumentNullException(nameof(meldaRixClientFactory));
        _networkShareSerializer = networkShareSerializer ?? throw new ArgumentNullException(nameof(networkShareSerializer));
        _eventHandler = eventHandler ?? throw new ArgumentNullException(nameof(eventHandler));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>
    /// First() throws on an empty list, so callers must pass at least one uploaded item.
    /// </summary>
    protected async Task<Dictionary<string, CompoundResponse[]>> PublishUploadFinished(Uri requestUri, List<ItemUpload> itemsUploaded, int fileCount)
    {
        ItemUpload itemUpload = itemsUploaded.First();

        CompoundResponse response = new();
        // File details are filled in only for a single-file upload. For any other count, the
        // returned "item" array holds one empty CompoundResponse.
        if (fileCount == 1)
        {
            response.Add("id", itemUpload.FileID);
            response.Add("filename", itemUpload.Filename);
            response.Add("displayname", itemUpload.Filename);
            response.Add("size", itemUpload.Size);
            response.Add("md5", itemUpload.Hash);
        }
        try
        {
            // Errors for each item are caught inside PublishEvent, so this catch only handles
            // failures outside that per-item handling.
            await PublishEvent(requestUri, itemsUploaded).ConfigureAwait(continueOnCapturedContext: false);

            return new Dictionary<string, CompoundResponse[]>() { { "item", [response] } };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Exception while Publishing");
        }
        // Returns an empty dictionary instead of the "item" entry when publishing throws.
        return [];
    }

    /// <summary>
    /// Data defaults to an empty dictionary, so successful responses never carry null data.
    /// </summary>
    protected FileUploadResponse SuccessResponse(string? message = null, Dictionary<string, CompoundResponse[]>? data = null)
        => new()
        {
            IsSuccess = true,
            Message = message,
            Data = data ?? []
        };

    protected FileUploadResponse ErrorResponse(string? message = null, ApiError? error = null)
        => new()
        {
            IsSuccess = false,
            Message = message,
            Error = error
        };

    /// <summary>
    /// The client and user are fetched once per item, inside that item's try block, so a failed
    /// lookup skips only that item.
    /// </summary>
    private async Task PublishEvent(Uri requestUri, List<ItemUpload> itemsUploaded)
    {
        foreach (ItemUpload itemUploaded in itemsUploaded)
        {
            try
            {
                // The last path segment carries no trailing slash unless the URI ends with "/".
                // For example, a request ending in "/v2" gives "v2".
                string page = requestUri.Segments.Last();

                string path = FileUtility.GetDecryptedFolderPathById(itemUploaded.FileID);
                FileSystemInfo sfItem = FileUtility.Get(path);

                (IInternalMeldaRixClient client, MeldaRix.Api.Client.Models.User user) = await _meldaRixClientFactory.GetMeldaRixClientDetailsAsync(useZoneUser: false).ConfigureAwait(continueOnCapturedContext: false);

                // Important to normalize other SF APIs to v3 before publishing to ConnectorUploadEvent. The ConnectorUploadEvent handler
                // will convert to v1 and if v2 is used, the url's id will be encrypted to an incompatible encryption scheme.
                MeldaRix.Api.Models.Item itemV3 = _networkShareSerializer.ToOData(sfItem, requestUri, null);
                string url = itemV3.url.ToString();
                url = url.Replace(page, "v3");
                itemV3.url = new Uri(url);

                IMapper mapper = SFClientModelMapper.GetMapper();
                // The mapper converts the API model to the client model type that the event
                // handler expects, and "CIFS" is passed as the source label.
                await _eventHandler.PublishConnectorUploadEvent(client, mapper.Map<MeldaRix.Api.Client.Models.Item>(itemV3), itemUploaded.Size, itemUploaded.Hash, "CIFS", user);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to publish event.");
            }
        }
    }
}
