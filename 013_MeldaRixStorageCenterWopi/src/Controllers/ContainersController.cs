/*
 * Serves the WOPI container endpoints: container info, container operations selected by the
 * X-WOPI-Override header, ancestry, children and the ecosystem pointer, each reachable under both
 * the /wopi and /wopiserver/wopi prefixes. Every action reads a BaseContainerInfo and a log id
 * from HttpContext.Items under the keys "BaseContainerInfo" and "LogId", records a metrics entry
 * built from the request's operation context, then calls ContainerService, EcoSystemService or an
 * ApiHelper. ContainerService and EcoSystemService are built once per controller instance from the
 * same domain config. Before some calls the container's correlation id is copied onto the
 * service's apiHelper, and the results, usually WopiResponse status codes, are turned into HTTP
 * results.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using MeldaRix.Api.Client.Exceptions;
using MeldaRix.Storage.Wopi.Models;
using MeldaRix.Storage.Wopi.Models.BaseInfo;
using MeldaRix.Storage.Wopi.Models.Http;
using MeldaRix.Storage.Wopi.Server.BusinessLogic;
using MeldaRix.Storage.Wopi.Server.BusinessLogic.Context;
using MeldaRix.Storage.Wopi.Server.BusinessLogic.Configuration;
using MeldaRix.Storage.Wopi.Server.BusinessLogic.Security;
using MeldaRix.Storage.Wopi.Server.BusinessLogic.Services;
using MeldaRix.StorageCenter.Wopi.Configuration;
using MeldaRix.StorageCenter.Wopi.Context;
using MeldaRix.StorageCenter.Wopi.Extensions;
using MeldaRix.StorageCenter.Common.Extensions;
using System.Net;
using MeldaRix.Storage.Wopi.Models.OfficeModels;
using IIISDomainConfig = MeldaRix.Storage.Wopi.Server.BusinessLogic.Configuration.IConfig;

namespace MeldaRix.StorageCenter.Wopi.Controllers
{
    using MeldaRix.Libraries;
    using MeldaRix.StorageCenter.Common;
    using MeldaRix.Storage.Wopi.Server.BusinessLogic.Operations;
    using MeldaRix.StorageCenter.Wopi.Security;

    /// <summary>
    /// The action filter is resolved from dependency injection and runs around every action here,
    /// and the token-family attribute tags all these actions with the Containers family.
    /// </summary>
    [ServiceFilter(typeof(WopiActionFilter))]
    [WopiTokenFamily(WopiTokenFamily.Containers)]
    [ApiController]
    public class ContainersController : ControllerBase
    {
        /// <summary>
        /// Both services are created in the constructor rather than injected, so every controller
        /// instance gets its own pair.
        /// </summary>
        private readonly ContainerService _containerService;
        private readonly EcoSystemService _ecoSystemService;
        private readonly IOperationContextService _operationContextService;
        /// <summary>
        /// Converted once from the injected IWopiConfig and shared by both services and by the
        /// per-request ApiHelper in PerformContainerOperations.
        /// </summary>
        private readonly IIISDomainConfig _domainConfig;
        private readonly ILogger<ContainersController> _logger;

        /// <summary>
        /// Each dependency is null-checked first, so a missing registration fails at construction
        /// with ArgumentNullException instead of later inside an action.
        /// </summary>
        public ContainersController(IOperationContextService operationContextService, IWopiConfig wopiConfig, ILogger<ContainersController> logger)
        {
            _operationContextService = operationContextService ?? throw new ArgumentNullException(nameof(operationContextService));
            wopiConfig = wopiConfig ?? throw new ArgumentNullException(nameof(wopiConfig));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));

            _domainConfig = wopiConfig.ToDomainConfig();

            _containerService = new ContainerService(_domainConfig);
            _ecoSystemService = new EcoSystemService(_domainConfig);
        }

        /// <summary>
        /// Returns the container's WOPI metadata as JSON, built from the BaseContainerInfo in
        /// HttpContext.Items without any call to ContainerService.
        /// </summary>
        [HttpGet]
        [Route("~/wopi/containers/{id}")]
        [Route("~/wopiserver/wopi/containers/{id}")]
        public IResult CheckContainerInfo(string id)
        {
            // The cast yields null when the key is absent, but the null-forgiving use below
            // assumes it is always set by the time the action runs.
            BaseContainerInfo? baseContainerInfo = (BaseContainerInfo?)HttpContext.Items["BaseContainerInfo"];

            string? logId = (string?)HttpContext.Items["LogId"];

            MetricsUtils.LogDataForMetrics(_operationContextService.Get(Request).WithUserId(baseContainerInfo!.OwnerId)
                .WithItemId(id).WithOperation("CheckContainerInfo"));

            // The only capability passed to the converter is "ReadOnly", so the returned container
            // describes a read-only user whatever the owner could otherwise do.
            List<string> UserCapabilities = new List<string>();

            UserCapabilities.Add("ReadOnly");

            var containerDto = SFToWopiConverter.CreateWopiContainerFromRawContainerData(baseContainerInfo, UserCapabilities);

            // A null conversion result is answered with 401 rather than 404 or 500.
            if (containerDto == null)
            {
                this._logger.LogError("wopiContainerInfo is null. Id: {id}, logId: {logId}", id, logId);
                return HttpContext.Unauthorized();
            }

            // The host URL is passed through LogRedaction before logging, while the other
            // container fields are logged as they are.
            this._logger.LogDebug("Container details for id: {id}, logId: {logId} --> FolderName: {Name}, SubDomain: {subDomain}, MeldaRixUrl: {meldaRixUrl}, UserCanCreateChildContainer: {userCanCreateChildContainer}, UserCanCreateChildFile: {userCanCreateChildFile}, UserCanDelete: {userCanDelete}, UserCanRename: {userCanRename}, ZoneId: {zoneId}", id, logId, containerDto.Name, baseContainerInfo.MeldaRixSubDomain, LogRedaction.RedactUrl(containerDto.HostUrl?.ToString()), containerDto.UserCanCreateChildContainer, containerDto.UserCanCreateChildFile, containerDto.UserCanDelete, containerDto.UserCanRename, baseContainerInfo.ZoneId);

            return Results.Json(containerDto);
        }

        /// <summary>
        /// Dispatches on the X-WOPI-Override value: child creation, delete, rename and share URL,
        /// with any other value answered by 501; every exception inside the switch becomes a 500.
        /// </summary>
        [HttpPost]
        [Route("~/wopi/containers/{id}")]
        [Route("~/wopiserver/wopi/containers/{id}")]
        public async Task<IResult> PerformContainerOperations(string id)
        {
            BaseContainerInfo? baseContainerInfo = (BaseContainerInfo?)HttpContext.Items["BaseContainerInfo"];

            string? logId = (string?)HttpContext.Items["LogId"];

            // The correlation id is set on the shared service helper before any container call so
            // that downstream requests from this action carry it.
            _containerService.apiHelper.SetCorrelationId(baseContainerInfo?.MeldaRixCorrelationId);

            var operationContext = _operationContextService.Get(Request).WithUserId(baseContainerInfo!.OwnerId).WithItemId(id);

            string? wopiOverrideHeader = operationContext.WopiOverride;

            // A blank override header ends the request with 500 before any metrics are recorded.
            if (string.IsNullOrWhiteSpace(wopiOverrideHeader))
            {
                this._logger.LogError("X-WOPI-Override header is null in PerformContainerOperations() for streamId: " + id);
                return HttpContext.InternalServerError();
            }

            // The metrics entry uses the override value itself as the operation name, for example
            // "RENAME_CONTAINER".
            operationContext.WithOperation(wopiOverrideHeader);
            MetricsUtils.LogDataForMetrics(operationContext);

            HttpResponse response = Response;

            // A separate helper with the same correlation id, used only by GET_SHARE_URL.
            ApiHelper helper = new ApiHelper(this._domainConfig)
            {
                CorrelationId = baseContainerInfo.MeldaRixCorrelationId
            };

            try
            {
                switch (operationContext.WopiOverride)
                {
                    // Both overrides share one creation path, and the override string passed to
                    // CreateChildItem tells the service which kind of item to create.
                    case "CREATE_CHILD_CONTAINER":
                    case "CREATE_CHILD_FILE":
                        string suggestedTargetHeader = Request.Headers["X-WOPI-SuggestedTarget"].FirstOrDefault() ?? string.Empty;
                        string relativeTargetHeader = Request.Headers["X-WOPI-RelativeTarget"].FirstOrDefault() ?? string.Empty;
                        string overwriteRelativeFileHeader = Request.Headers["X-WOPI-OverwriteRelativeTarget"].FirstOrDefault() ?? string.Empty;
                        // Only a non-empty header is parsed, so an absent header means false, and
                        // bool.Parse accepts "true" or "false" in any letter case. Other text
                        // throws FormatException, which the outer catch turns into 500.
                        bool overwriteHeader = overwriteRelativeFileHeader.HasValue() ? bool.Parse(overwriteRelativeFileHeader) : false;
                        // Supplying both target headers is answered with 501, so the two naming
                        // modes are never mixed.
                        if (!string.IsNullOrEmpty(suggestedTargetHeader) && !string.IsNullOrEmpty(relativeTargetHeader))
                        {
                            this._logger.LogError("X-WOPI-SuggestedTarget header and X-WOPI-RelativeTarget header, both present. " +
                                "Id: {id}, SuggestedTarget: {suggestedTargetHeader}, RelativeTarget: {relativeTargetHeader}",
                                id, suggestedTargetHeader, relativeTargetHeader);
                            return HttpContext.NotImplemented();
                        }
                        WopiResponse? createContainerResponse = null;
                        // A suggested target is sent with relativeMode false. Otherwise the
                        // relative target is sent with relativeMode true, and when neither header
                        // is present that is an empty string.
                        if (!string.IsNullOrEmpty(suggestedTargetHeader)) 
                        {
                            createContainerResponse = await _containerService.CreateChildItem(this.HttpContext.Request.Body,
                                id, logId, operationContext.WopiOverride, baseContainerInfo, suggestedTargetHeader, overwriteHeader, relativeMode: false);
                        }
                        else
                        {
                            createContainerResponse = await _containerService.CreateChildItem(this.HttpContext.Request.Body,
                                id, logId, operationContext.WopiOverride, baseContainerInfo, relativeTargetHeader, overwriteHeader, relativeMode: true);
                        }

                        HttpStatusCode containerResponseStatusCode = createContainerResponse.StatusCode;
                        // For 400 the service's exception message goes out in
                        // X-WOPI-InvalidContainerNameError with an empty body.
                        if (containerResponseStatusCode.Equals(HttpStatusCode.BadRequest))
                        {
                            response.Headers.Add("X-WOPI-InvalidContainerNameError", createContainerResponse.ExceptionMessage);
                            return HttpContext.BadRequest(null);
                        }
                        else if (containerResponseStatusCode.Equals(HttpStatusCode.Conflict))
                        {
                            // On conflict the existing lock id is returned in X-WOPI-Lock only
                            // when the service reported a non-blank one, and the message becomes
                            // the 409 body.
                            if (!string.IsNullOrWhiteSpace(createContainerResponse.ExistingLockId))
                            {
                                response.Headers.Append("X-WOPI-Lock", createContainerResponse.ExistingLockId);
                            }
                            return HttpContext.Conflict(createContainerResponse.ExceptionMessage);
                        }
                        else if (containerResponseStatusCode.Equals(HttpStatusCode.InternalServerError))
                        {
                            return HttpContext.InternalServerError();
                        }
                        else if (containerResponseStatusCode.Equals(HttpStatusCode.OK))
                        {
                            // A created container is answered with ContainerDetails and a created
                            // file with FileDetails, and a missing detail object on an OK status
                            // becomes 500.
                            if (operationContext.WopiOverride.Equals("CREATE_CHILD_CONTAINER"))
                            {
                                var containerDetails = createContainerResponse.ContainerDetails;
                                if (containerDetails == null)
                                {
                                    this._logger.LogError("{wopiOverride} response null. StreamId: {id}, logId: {logId}", operationContext.WopiOverride, id, logId);
                                    return HttpContext.InternalServerError();
                                }
                                return HttpContext.OkJson(containerDetails);
                            }
                            var fileDetails = createContainerResponse.FileDetails;
                            if (fileDetails == null)
                            {
                                this._logger.LogError("{wopiOverride} response null. StreamId: {id}, logId: {logId}", operationContext.WopiOverride, id, logId);
                                return HttpContext.InternalServerError();
                            }
                            return HttpContext.OkJson(fileDetails);
                        }
                        else
                        {
                            // Any status other than 400, 409, 500 or 200 produces an empty result.
                            return Results.Empty;
                        }
                    case "DELETE_CONTAINER":
                        // Only OK maps to 200 and NotFound to 404, and every other status from the
                        // delete becomes 500.
                        WopiResponse deleteContainerResponse = await _containerService.DeleteContainerAsync(id, baseContainerInfo, logId);
                        HttpStatusCode statusCode = deleteContainerResponse.StatusCode;
                        if (statusCode.Equals(HttpStatusCode.OK))
                        {
                            return Results.Ok();
                        }
                        else if (statusCode.Equals(HttpStatusCode.NotFound))
                        {
                            return HttpContext.NotFound();
                        }
                        else
                        {
                            return HttpContext.InternalServerError();
                        }
                    case "RENAME_CONTAINER":
                        // A missing X-WOPI-RequestedName header is passed to the service as an
                        // empty string, leaving validation of the name to RenameContainerAsync.
                        string requestedNameHeader = Request.Headers["X-WOPI-RequestedName"].FirstOrDefault() ?? string.Empty;
                        this._logger.LogInformation("StreamID: {id}, requestedName: {requestedNameHeader}", id, requestedNameHeader);
                        WopiResponse renameContainerResponse = await _containerService.RenameContainerAsync(id, baseContainerInfo, requestedNameHeader);
                        this._logger.LogDebug($"Returning data from RENAME_CONTAINER, streamId - {id}, HttpStatusCode: {renameContainerResponse.StatusCode}");
                        statusCode = renameContainerResponse.StatusCode;
                        if (statusCode.Equals(HttpStatusCode.OK))
                        {
                            this._logger.LogDebug("Rename successfull. Returning value (New Name): " + requestedNameHeader);
                            // The JSON body returns the name reported by the service, which may
                            // differ from the header value written to the debug log just above.
                            return HttpContext.OkJson(new { Name = renameContainerResponse.RequestedName });
                        }
                        else if (statusCode.Equals(HttpStatusCode.BadRequest))
                        {
                            // As with creation, the reason for an invalid name goes in
                            // X-WOPI-InvalidContainerNameError, while the body carries a fixed
                            // message.
                            response.Headers.Append("X-WOPI-InvalidContainerNameError", renameContainerResponse.ExceptionMessage);
                            return HttpContext.BadRequest("Specified name is illegal");
                        }
                        else if (statusCode.Equals(HttpStatusCode.NotFound))
                        {
                            return HttpContext.NotFound();
                        }
                        else if (statusCode.Equals(HttpStatusCode.InternalServerError))
                        {
                            return HttpContext.InternalServerError();
                        }
                        else
                        {
                            // An unlisted status leaves the switch and reaches the Results.Empty
                            // after it.
                            break;
                        }
                    case "GET_SHARE_URL":
                        string urlType = Request.Headers["X-WOPI-UrlType"].FirstOrDefault() ?? string.Empty;
                        // Only the "readonly" URL type, compared case-insensitively, is served,
                        // and every other value, including an absent header, gets 501.
                        if (urlType.Equals("readonly", StringComparison.OrdinalIgnoreCase))
                        {
                            WopiResponse shareUrlResponse = await helper.GetShareUrlAsync(id, baseContainerInfo.MeldaRixUrl,
                                baseContainerInfo.OwnerId, baseContainerInfo.ZoneId, logId);

                            // CheckWopiResponse turns the service response into an
                            // HttpResponseMessage, and any non-OK status is forwarded with its
                            // reason phrase, or an empty string when there is none.
                            var httpResponse = helper.CheckWopiResponse(shareUrlResponse, id, logId);
                            if (httpResponse.StatusCode != HttpStatusCode.OK)
                            {
                                return HttpContext.BuildResponse((int)httpResponse.StatusCode, httpResponse.ReasonPhrase ?? string.Empty);
                            }
                            // A successful call without ShareDetails is still answered with 500
                            // instead of an empty JSON body.
                            var shareInfoResult = shareUrlResponse.ShareDetails;
                            if (shareInfoResult is null)
                            {
                                _logger.LogError("GetShareUrl ShareInfo is null. Sending back 500 for streamId - {Id}, logId: {LogId}", id, logId);
                                return HttpContext.InternalServerError();
                            }
                            this._logger.LogDebug("GetShareUrl successful. Returning value to OfficeOnline. streamId: {Id}, logId: {LogId}", id, logId);
                            return Results.Json(shareInfoResult);
                        }
                        else
                        {
                            this._logger.LogDebug("GetShareUrl. Sending 501. Id: {id}, logId: {logId}", id, logId);
                            return HttpContext.NotImplemented();
                        }
                    default:
                        // Any override value not matched above, such as a misspelled one, is
                        // logged and answered with 501.
                        this._logger.LogError("Unsupported operation. StreamId: {id}, CorrelationID: {logId}, logId: {wopiOverride}", id, logId, operationContext.WopiOverride);
                        return HttpContext.NotImplemented();
                }
                // Reached only from the rename branch's break, since every other branch returns
                // inside the switch.
                return Results.Empty;
            }
            catch (Exception ex)
            {
                // The exception is logged through LogRedaction.DescribeException rather than as
                // the raw exception object.
                this._logger.LogError("Exception thrown. StreamId: {id}, CorrelationID: {logId}, logId: {wopiOverride}, \nException: {exception}", id, logId, operationContext.WopiOverride, LogRedaction.DescribeException(ex));
                return HttpContext.InternalServerError();
            }
        }

        /// <summary>
        /// Returns the container's ancestors as JSON from ContainerService.EnumerateAncestors,
        /// mapping "not found" OData errors to 404.
        /// </summary>
        [HttpGet]
        [Route("~/wopi/containers/{id}/ancestry")]
        [Route("~/wopiserver/wopi/containers/{id}/ancestry")]
        public async Task<IResult> EnumerateAncestors(string id)
        {
            BaseContainerInfo? baseContainerInfo = (BaseContainerInfo?)HttpContext.Items["BaseContainerInfo"];

            string? logId = (string?)HttpContext.Items["LogId"];

            // The correlation id is set before the try, while the metrics call sits inside it, so
            // a failure there is caught and becomes 500.
            _containerService.apiHelper.SetCorrelationId(baseContainerInfo?.MeldaRixCorrelationId);
            try
            {
                MetricsUtils.LogDataForMetrics(_operationContextService.Get(Request).WithUserId(baseContainerInfo.OwnerId)
                .WithItemId(id).WithOperation("EnumerateAncestors_Containers"));

                var ancestors = await _containerService.EnumerateAncestors(id, baseContainerInfo, logId);
                return Results.Json(ancestors);
            }
            catch (ODataException ex)
            {
                // Not-found is recognised only by these two message substrings, so an OData error
                // worded any other way, even a not-found one, becomes 500.
                if (ex.Message.Contains("Item not found") || ex.Message.Contains("The item that you requested could not be found in the system"))
                {
                    this._logger.LogInformation("Item moved or deleted in MeldaRix. StreamId: {id}", id);
                    return HttpContext.NotFound();
                }
                else
                {
                    this._logger.LogError("MeldaRix OdataException thrown in EnumerateAncestors() for streamId: {id}. \nException is {exception}", id, LogRedaction.DescribeException(ex));
                    return HttpContext.InternalServerError();
                }                
            }
            catch (Exception ex)
            {
                this._logger.LogError("Exception thrown in EnumerateAncestors for id: {id}, logId: {logId}, \nException: {exception}", id, logId, LogRedaction.DescribeException(ex));
                return HttpContext.InternalServerError();
            }
        }

        /// <summary>
        /// Lists the container's children as JSON, passing through the optional extension filter
        /// header, and uses the same not-found handling as EnumerateAncestors.
        /// </summary>
        [HttpGet]
        [Route("~/wopi/containers/{id}/children")]
        [Route("~/wopiserver/wopi/containers/{id}/children")]
        public async Task<IResult> EnumerateChildrenAsync(string id)
        {
            BaseContainerInfo? baseContainerInfo = (BaseContainerInfo?)HttpContext.Items["BaseContainerInfo"];

            string? logId = (string?)HttpContext.Items["LogId"];

            // Metrics are recorded before the try here, so an exception raised while building them
            // is not turned into 500 by the handlers below.
            MetricsUtils.LogDataForMetrics(_operationContextService.Get(Request).WithUserId(baseContainerInfo!.OwnerId)
                .WithItemId(id).WithOperation("EnumerateChildren"));

            try
            {
                // The filter list goes to the service as raw header text, or an empty string when
                // absent, and this action only logs its presence.
                string filterList = Request.Headers["X-WOPI-FileExtensionFilterList"].FirstOrDefault() ?? string.Empty;
                if (!string.IsNullOrWhiteSpace(filterList))
                {
                    this._logger.LogInformation("FilterList header present in EnumerateChildren for Id: {id}. logId: {logId}, list: {FilterList}",
                        id, logId, filterList);
                }

                var childrenInfo = await _containerService.EnumerateChildrenAsync(id, baseContainerInfo, filterList, logId);

                // A null result from the service is treated as a failure and answered with 500.
                if (childrenInfo == null)
                {
                    return HttpContext.InternalServerError();
                }
                return Results.Json(childrenInfo);
            }
            catch (ODataException ex)
            {
                // The same two message substrings as in EnumerateAncestors decide between 404 and
                // 500.
                if (ex.Message.Contains("Item not found") || ex.Message.Contains("The item that you requested could not be found in the system"))
                {
                    this._logger.LogInformation("Item moved or deleted in MeldaRix. StreamId: " + id);
                    return HttpContext.NotFound();
                }
                else
                {
                    this._logger.LogError("MeldaRix OdataException thrown in EnumerateChildren() for streamId: " + id + ". \nException is " + LogRedaction.DescribeException(ex));
                    return HttpContext.InternalServerError();
                }
            }
            catch (Exception ex)
            {
                this._logger.LogError($"Exception thrown in EnumerateChildren for id: {id}, logId: {logId}, \nException: {LogRedaction.DescribeException(ex)}");
                return HttpContext.InternalServerError();
            }
        }

        /// <summary>
        /// Returns the ecosystem pointer for the container as JSON through a synchronous call to
        /// EcoSystemService.
        /// </summary>
        [HttpGet]
        [Route("~/wopi/containers/{id}/ecosystem_pointer")]
        [Route("~/wopiserver/wopi/containers/{id}/ecosystem_pointer")]
        public IResult GetEcosystem(string id)
        {
            BaseContainerInfo? baseContainerInfo = (BaseContainerInfo?)HttpContext.Items["BaseContainerInfo"];

            string? logId = (string?)HttpContext.Items["LogId"];

            // The correlation id goes on the ecosystem service's helper, not the container
            // service's, since only EcoSystemService is called here.
            _ecoSystemService.apiHelper.SetCorrelationId(baseContainerInfo?.MeldaRixCorrelationId);

            try
            {
                MetricsUtils.LogDataForMetrics(_operationContextService.Get(Request).WithUserId(baseContainerInfo.OwnerId)
                .WithItemId(id).WithOperation("GetEcosystem_Containers"));

                // The correlation id is passed again as an argument, alongside the URL, zone and
                // owner taken from the container info.
                var urlInfo = _ecoSystemService.GetEcosystem(id, baseContainerInfo.MeldaRixUrl, baseContainerInfo.ZoneId, baseContainerInfo.OwnerId, baseContainerInfo.MeldaRixCorrelationId);
                return Results.Json(urlInfo);
            }
            catch (Exception ex)
            {
                // Any exception, including one from the metrics call above, is logged in redacted
                // form and answered with 500.
                this._logger.LogError($"Exception thrown in GetEcosystem for id: {id}, logId: {logId}, \nException: {LogRedaction.DescribeException(ex)}");
                return HttpContext.InternalServerError();
            }
        }
    }
}
