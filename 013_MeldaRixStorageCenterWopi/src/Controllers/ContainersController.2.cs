/*
 * Serves the WOPI container endpoints: container info, the override-driven POST operations,
 * ancestry, children and the ecosystem pointer. Each action reads a BaseContainerInfo and a log id
 * from HttpContext.Items, records a metrics entry built from the request's operation context, and
 * calls ContainerService, EcoSystemService or an ApiHelper. It then turns the status codes those
 * calls return into HTTP results. Both services are built in the constructor from one domain
 * config, so every controller instance gets its own pair. Some actions set the correlation id on a
 * service's helper before calling it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Primitives;
using MeldaRix.Api.Client.Exceptions;
using MeldaRix.Storage.Wopi.Models;
using MeldaRix.Storage.Wopi.Models.BaseInfo;
using MeldaRix.Storage.Wopi.Models.Http;
using MeldaRix.Storage.Wopi.Models.OfficeModels;
using MeldaRix.Storage.Wopi.Server.BusinessLogic;
using MeldaRix.Storage.Wopi.Server.BusinessLogic.Configuration;
using MeldaRix.Storage.Wopi.Server.BusinessLogic.Operations;
using MeldaRix.Storage.Wopi.Server.BusinessLogic.Services;
using MeldaRix.StorageCenter.Common;
using MeldaRix.StorageCenter.Common.Extensions;
using MeldaRix.StorageCenter.Wopi.Configuration;
using MeldaRix.StorageCenter.Wopi.Context;
using MeldaRix.StorageCenter.Wopi.Extensions;


namespace MeldaRix.StorageCenter.Wopi.Controllers
{
    /// <summary>
    /// The actions cast HttpContext.Items entries without checking them, so whatever runs before
    /// them must store "BaseContainerInfo" and "LogId" for the request.
    /// </summary>
    [ServiceFilter(typeof(WopiActionFilter))]
    [ApiController]
    public class ContainersController : ControllerBase
    {
        /// <summary>
        /// Built per controller instance from _domainConfig; PerformContainerOperations and
        /// EnumerateAncestors set the correlation id on its apiHelper before using it.
        /// </summary>
        private readonly ContainerService _containerService;
        private readonly EcoSystemService _ecoSystemService;
        private readonly IOperationContextService _operationContextService;
        /// <summary>
        /// Domain form of the WOPI config, kept so PerformContainerOperations can build its own
        /// ApiHelper with the same settings as the services.
        /// </summary>
        private readonly IConfig _domainConfig;
        private readonly ILogger<ContainersController> _logger;

        /// <summary>
        /// Each dependency is null-checked before use; a null one throws ArgumentNullException, so
        /// the controller is never built half-configured.
        /// </summary>
        public ContainersController(IOperationContextService operationContextService, IWopiConfig wopiConfig, ILogger<ContainersController> logger)
        {
            _operationContextService = operationContextService ?? throw new ArgumentNullException(nameof(operationContextService));
            wopiConfig = wopiConfig ?? throw new ArgumentNullException(nameof(wopiConfig));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));

            // The config is converted once here and shared by both services, so they always see
            // the same settings.
            _domainConfig = wopiConfig.ToDomainConfig();
            _containerService = new ContainerService(_domainConfig);
            _ecoSystemService = new EcoSystemService(_domainConfig);
        }

        [HttpGet]
        [Route("~/wopi/containers/{id}")]
        [Route("~/wopiserver/wopi/containers/{id}")]
        public IResult CheckContainerInfo(string id)
        {
            // If the item is absent, baseContainerInfo is null and the dereference of OwnerId
            // below throws; this action has no catch, so the exception leaves the action
            // unhandled.
            var baseContainerInfo = (BaseContainerInfo)HttpContext.Items["BaseContainerInfo"];

            var logId = (string)HttpContext.Items["LogId"];

            MetricsUtils.LogDataForMetrics(_operationContextService.Get(Request).WithUserId(baseContainerInfo.OwnerId).WithItemId(id).WithOperation("CheckContainerInfo"));

            // The "ReadOnly" entry is passed into the conversion of the raw container data; a null
            // result is answered with 401 rather than 404 or 500.
            var wopiContainerInfo = baseContainerInfo.CreateWopiContainerFromRawContainerData(new List<string> { "ReadOnly" });

            if (wopiContainerInfo == null)
            {
                _logger.LogError("wopiContainerInfo is null. Id: " + id + ", logId: " + logId);
                return HttpContext.Unauthorized();
            }

            _logger.LogDebug($"Container details for id: {id}, logId: {logId} --> FolderName: {wopiContainerInfo.Name}, SubDomain: {baseContainerInfo.MeldaRixSubDomain}, " +
                $"MeldaRixUrl: {wopiContainerInfo.HostUrl}, UserCanCreateChildContainer: {wopiContainerInfo.UserCanCreateChildContainer}, " +
                $"UserCanCreateChildFile: {wopiContainerInfo.UserCanCreateChildFile}, UserCanDelete: {wopiContainerInfo.UserCanDelete}, " +
                $"UserCanRename: {wopiContainerInfo.UserCanRename}, ZoneId: {baseContainerInfo.ZoneId}");

            // The null options and null content type fall back to the defaults, and the status is
            // set explicitly to 200.
            return Results.Json(wopiContainerInfo, (System.Text.Json.JsonSerializerOptions)null, (string)null, 200);
        }

        [HttpPost]
        [Route("~/wopi/containers/{id}")]
        [Route("~/wopiserver/wopi/containers/{id}")]
        public async Task<IResult> PerformContainerOperations(string id)
        {
            var baseContainerInfo = (BaseContainerInfo)HttpContext.Items["BaseContainerInfo"];

            var logId = (string)HttpContext.Items["LogId"];

            // The correlation id is stored on the shared container helper before any service call,
            // so the create, delete, rename and enumerate calls carry it.
            _containerService.apiHelper.SetCorrelationId(baseContainerInfo?.MeldaRixCorrelationId);

            var operationContext = _operationContextService.Get(Request)
                .WithUserId(baseContainerInfo.OwnerId)
                .WithItemId(id);

            // A blank or missing X-WOPI-Override skips the whole switch and falls through to the
            // 500 at the end of the method.
            if (!string.IsNullOrWhiteSpace(operationContext.WopiOverride))
            {
                var wopiOverride = operationContext.WopiOverride;

                // The override value doubles as the operation name in the metrics entry, e.g.
                // "DELETE_CONTAINER".
                operationContext.WithOperation(wopiOverride);

                MetricsUtils.LogDataForMetrics(operationContext);

                var response = HttpContext.Response;

                // A separate helper that only the GET_SHARE_URL case uses; its correlation id is
                // set here through the initializer rather than through SetCorrelationId.
                var _apiHelper = new ApiHelper(_domainConfig) { CorrelationId = baseContainerInfo.MeldaRixCorrelationId };

                // Any exception thrown inside the switch, including a header parse failure, is
                // logged and turned into a 500.
                try
                {
                    switch (operationContext.WopiOverride)
                    {
                        case "CREATE_CHILD_CONTAINER":
                        case "CREATE_CHILD_FILE":
                            // Missing headers become empty strings, so the emptiness checks below
                            // never see null.
                            var suggested_target = Request.Headers["X-WOPI-SuggestedTarget"].FirstOrDefault() ?? string.Empty;
                            var relativeTarget = Request.Headers["X-WOPI-RelativeTarget"].FirstOrDefault() ?? string.Empty;
                            var overwriteRelativeTarget = Request.Headers["X-WOPI-OverwriteRelativeTarget"].FirstOrDefault() ?? string.Empty;
                            // bool.Parse accepts only "true" or "false" in any letter case; a
                            // value such as "1" throws FormatException, which the catch below
                            // turns into a 500.
                            var overwrite = overwriteRelativeTarget.HasValue() ? bool.Parse(overwriteRelativeTarget) : false;

                            // The two targeting headers are mutually exclusive; sending both gets
                            // 501 before any service call.
                            if (!string.IsNullOrEmpty(suggested_target) && !string.IsNullOrEmpty(relativeTarget))
                            {
                                _logger.LogError($"X-WOPI-SuggestedTarget header and X-WOPI-RelativeTarget header, both present. " +
                                    $"Id: {id}, SuggestedTarget: {suggested_target}, RelativeTarget: {relativeTarget}");

                                return HttpContext.NotImplemented();
                            }

                            WopiResponse createChildItemResult = null;

                            // The suggested target is tried first, with the last argument false; a
                            // null result from it, or an empty suggested target, leads to the
                            // relative-target call below.
                            if (!string.IsNullOrEmpty(suggested_target))
                            {
                                createChildItemResult =
                                        await _containerService.CreateChildItem(HttpContext.Request.Body, id, logId, operationContext.WopiOverride, baseContainerInfo, suggested_target, overwrite, false);

                            }

                            // E.g. with neither header present, this call runs with an empty
                            // relative target and true as the last argument.
                            if (createChildItemResult == null) //without a suggested target, create with the relative target.
                            {
                                createChildItemResult = await _containerService.CreateChildItem(HttpContext.Request.Body, id, logId, 
                                    operationContext.WopiOverride, baseContainerInfo, relativeTarget, overwrite, true);
                            }

                            // The service's exception message is passed back in
                            // X-WOPI-InvalidContainerNameError along with the 400.
                            if (createChildItemResult.StatusCode == HttpStatusCode.BadRequest)
                            {
                                response.Headers.Add("X-WOPI-InvalidContainerNameError", new StringValues(createChildItemResult.ExceptionMessage));
                                return HttpContext.BadRequest();
                            }

                            // On 409 the existing lock id is added as X-WOPI-Lock only when the
                            // service supplied one.
                            if (createChildItemResult.StatusCode == HttpStatusCode.Conflict)
                            {
                                if(!string.IsNullOrWhiteSpace(createChildItemResult.ExistingLockId))
                                {
                                    response.Headers.Append("X-WOPI-Lock", new StringValues(createChildItemResult.ExistingLockId));
                                }
                                return HttpContext.Conflict(createChildItemResult.ExceptionMessage);
                            }

                            if(createChildItemResult.StatusCode == HttpStatusCode.InternalServerError)
                            {
                                return HttpContext.InternalServerError();
                            }

                            // On 200 the override decides which payload is returned: container
                            // details for CREATE_CHILD_CONTAINER, file details for
                            // CREATE_CHILD_FILE; a missing payload becomes a 500.
                            if (createChildItemResult.StatusCode == HttpStatusCode.OK)
                            {
                                if (operationContext.WopiOverride.Equals("CREATE_CHILD_CONTAINER"))
                                {
                                    var containerDetails = createChildItemResult.ContainerDetails;

                                    if (containerDetails == null)
                                    {
                                        _logger.LogError($"{operationContext.WopiOverride} response null. StreamId: {id}, logId: {logId}");
                                        return HttpContext.InternalServerError();
                                    }
                                    return HttpContext.OkJson(containerDetails);
                                }
                                else
                                {
                                    var fileDetails = createChildItemResult.FileDetails;

                                    if (fileDetails == null)
                                    {
                                        _logger.LogError($"{operationContext.WopiOverride} response null. StreamId: {id}, logId: {logId}");
                                        return HttpContext.InternalServerError();
                                    }
                                    return HttpContext.OkJson(fileDetails);
                                }
                            }

                            // Any other status from the service ends here with an empty result,
                            // which writes no body.
                            return Results.Empty;

                        // Only 200 and 404 from the service are passed through; every other status
                        // becomes a 500.
                        case "DELETE_CONTAINER":
                            var wopiResp = await _containerService.DeleteContainerAsync(id, baseContainerInfo, logId);

                            if (wopiResp.StatusCode.Equals(HttpStatusCode.OK))
                            {
                                return Results.Ok();
                            }
                            else if (wopiResp.StatusCode.Equals(HttpStatusCode.NotFound))
                            {
                                return HttpContext.NotFound();
                            }

                            return HttpContext.InternalServerError();

                        case "RENAME_CONTAINER":
                            // A missing X-WOPI-RequestedName is passed to the service as an empty
                            // string, and the service decides whether that name is allowed.
                            var renameName = Request.Headers["X-WOPI-RequestedName"].FirstOrDefault() ?? string.Empty;
                            _logger.LogInformation($"StreamID: {id}, requestedName: {renameName}");

                            var renameResp = await _containerService.RenameContainerAsync(id, baseContainerInfo, renameName);

                            _logger.LogDebug($"Returning data from RENAME_CONTAINER, streamId - {id}, HttpStatusCode: {renameResp.StatusCode}");
                            if (renameResp.StatusCode.Equals(HttpStatusCode.OK))
                            {
                                _logger.LogDebug("Rename successfull. Returning value (New Name): " + renameName);
                                // The name sent back comes from the service result, not from the
                                // header, so it can differ from the requested name.
                                var renameResponse = new
                                {
                                    Name = renameResp.RequestedName
                                };

                                return Results.Json(renameResponse, (System.Text.Json.JsonSerializerOptions)null, (string)null, 200);
                            }
                            else if (renameResp.StatusCode.Equals(HttpStatusCode.BadRequest))
                            {
                                // As with creation, the service's message for an illegal name goes
                                // back in X-WOPI-InvalidContainerNameError.
                                response.Headers.Append("X-WOPI-InvalidContainerNameError", new StringValues(renameResp.ExceptionMessage));
                                return HttpContext.BadRequest("Specified name is illegal");
                            }
                            else if (renameResp.StatusCode.Equals(HttpStatusCode.NotFound))
                                return HttpContext.NotFound();
                            else if (renameResp.StatusCode.Equals(HttpStatusCode.InternalServerError))
                                return HttpContext.InternalServerError();

                            // Any status other than 200, 400, 404 or 500 leaves the switch and
                            // reaches the final log and 500 at the end of the method.
                            break;


                        case "GET_SHARE_URL":
                            var urlType = Request.Headers["X-WOPI-UrlType"].FirstOrDefault() ?? string.Empty;

                            // Only the "readonly" URL type is served, compared without case; any
                            // other value, or a missing header, gets 501.
                            if (!urlType.Equals("readonly", StringComparison.OrdinalIgnoreCase))
                            {
                                _logger.LogDebug($"GetShareUrl. Sending 501. Id: {id}, logId: {logId}");
                                return HttpContext.NotImplemented();
                            }

                            var shareInfoResult = await _apiHelper.GetShareUrlAsync(id, baseContainerInfo.MeldaRixUrl, baseContainerInfo.OwnerId, baseContainerInfo.ZoneId, logId);

                            // CheckWopiResponse reduces the share call's result to a status; any
                            // non-200 status is forwarded with its reason phrase, or an empty one.
                            var wopiResponse = _apiHelper.CheckWopiResponse(shareInfoResult, id, logId);

                            if (wopiResponse.StatusCode != HttpStatusCode.OK)
                            {
                                return HttpContext.BuildResponse((int)wopiResponse.StatusCode, wopiResponse.ReasonPhrase ?? string.Empty);
                            }

                            // A 200 can still arrive without share details, so the null check
                            // below turns that case into a 500.
                            var deserializedShareInfo = shareInfoResult.ShareDetails;

                            if (deserializedShareInfo == null)
                            {
                                _logger.LogError($"GetShareUrl ShareInfo is null. Sending back 500 for streamId - {id}, logId: {logId}");
                                return HttpContext.InternalServerError();
                            }

                            _logger.LogDebug($"GetShareUrl successfull. Returning value to OfficeOnline: ShareUrl: {shareInfoResult.ShareDetails.ShareUrl}, streamId: {id}, logId: {logId}");

                            return Results.Json(deserializedShareInfo, (System.Text.Json.JsonSerializerOptions)null, (string)null, 200);

                        // Any override not listed above, e.g. "LOCK", gets 501.
                        default:
                            _logger.LogError($"Unsupported operation. StreamId: {id}, CorrelationID: {logId}, logId: {operationContext.WopiOverride}");
                            return HttpContext.NotImplemented();
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError($"Exception thrown. StreamId: {id}, CorrelationID: {logId}, logId: {operationContext.WopiOverride}, \nException: {ex.ToString()}");
                    return HttpContext.InternalServerError();
                }
            }

            _logger.LogError("X-WOPI-Override header is null in PerformContainerOperations() for streamId: " + id);
            return HttpContext.InternalServerError();
        }

        [HttpGet]
        [Route("~/wopi/containers/{id}/ancestry")]
        [Route("~/wopiserver/wopi/containers/{id}/ancestry")]
        public async Task<IResult> EnumerateAncestors(string id)
        {
            var baseContainerInfo = (BaseContainerInfo)HttpContext.Items["BaseContainerInfo"];
            var logId = (string)HttpContext.Items["LogId"];
            // The correlation id is set on the shared container helper before the service is
            // called.
            _containerService.apiHelper.SetCorrelationId(baseContainerInfo?.MeldaRixCorrelationId);
            try
            {
                MetricsUtils.LogDataForMetrics(_operationContextService.Get(Request).WithUserId(baseContainerInfo.OwnerId).WithItemId(id).WithOperation("EnumerateAncestors_Containers"));

                var ancestorInfoResult = await _containerService.EnumerateAncestors(id, baseContainerInfo, logId);

                return Results.Json(ancestorInfoResult, (System.Text.Json.JsonSerializerOptions)null, (string)null, 200);
            }
            catch (ODataException ex)
            {
                // The item is treated as moved or deleted only when the OData message contains one
                // of these two phrases; any other OData failure becomes a 500.
                if (ex.Message.Contains("Item not found") || ex.Message.Contains("The item that you requested could not be found in the system"))
                {
                    _logger.LogInformation("Item moved or deleted in MeldaRix. StreamId: " + id);
                    return HttpContext.NotFound();
                }
                else
                {
                    _logger.LogError("MeldaRix OdataException thrown in EnumerateAncestors() for streamId: " + id + ". \nException is " + ex.ToString());
                    return HttpContext.InternalServerError();
                }
            }
            catch (Exception ex)
            {
                _logger.LogError($"Exception thrown in EnumerateAncestors for id: {id}, logId: {logId}, " + $"\nException: {ex.ToString()}");
                return HttpContext.InternalServerError();
            }
        }

        [HttpGet]
        [Route("~/wopi/containers/{id}/children")]
        [Route("~/wopiserver/wopi/containers/{id}/children")]
        public async Task<IResult> EnumerateChildrenAsync(string id)
        {
            var baseContainerInfo = (BaseContainerInfo)HttpContext.Items["BaseContainerInfo"];
            var logId = (string)HttpContext.Items["LogId"];
            try
            {
                MetricsUtils.LogDataForMetrics(_operationContextService.Get(Request).WithUserId(baseContainerInfo.OwnerId).WithItemId(id).WithOperation("EnumerateChildren"));

                // The extension filter is passed to the service even when it is empty; it is only
                // logged when it has content.
                var headerValue = Request.Headers["X-WOPI-FileExtensionFilterList"].FirstOrDefault() ?? string.Empty;

                if (!string.IsNullOrWhiteSpace(headerValue))
                {
                    _logger.LogInformation($"FilterList header present in EnumerateChildren for Id: {id}. logId: {logId}, list: {headerValue}");
                }

                var childrenEnumerationResult = await _containerService.EnumerateChildrenAsync(id, baseContainerInfo, headerValue, logId);

                // A null enumeration result is answered with 500, because a 200 with a null body
                // would not describe any children.
                if (childrenEnumerationResult == null)
                {
                    return HttpContext.InternalServerError();
                }

                return Results.Json(childrenEnumerationResult, (System.Text.Json.JsonSerializerOptions)null, (string)null, 200);
            }
            catch (ODataException ex)
            {
                // The same message match as in EnumerateAncestors maps a missing item to 404 and
                // any other OData failure to 500.
                if (ex.Message.Contains("Item not found") || ex.Message.Contains("The item that you requested could not be found in the system"))
                {
                    _logger.LogInformation("Item moved or deleted in MeldaRix. StreamId: " + id);
                    return HttpContext.NotFound();
                }
                else
                {
                    _logger.LogError("MeldaRix OdataException thrown in EnumerateChildren() for streamId: " + id + ". \nException is " + ex.ToString());
                    return HttpContext.InternalServerError();
                }
            }
            catch (Exception ex)
            {
                _logger.LogError($"Exception thrown in EnumerateChildren for id: {id}, logId: {logId}, " + $"\nException: {ex.ToString()}");
                return HttpContext.InternalServerError();
            }
        }

        [HttpGet]
        [Route("~/wopi/containers/{id}/ecosystem_pointer")]
        [Route("~/wopiserver/wopi/containers/{id}/ecosystem_pointer")]
        public IResult GetEcosystem(string id)
        {
            var baseContainerInfo = (BaseContainerInfo)HttpContext.Items["BaseContainerInfo"];
            var logId = (string)HttpContext.Items["LogId"];

            // The correlation id goes on the ecosystem service's helper here, not on the container
            // service's helper.
            _ecoSystemService.apiHelper.SetCorrelationId(baseContainerInfo?.MeldaRixCorrelationId);

            try
            {
                MetricsUtils.LogDataForMetrics(_operationContextService.Get(Request).WithUserId(baseContainerInfo.OwnerId).WithItemId(id).WithOperation("GetEcosystem_Containers"));

                // GetEcosystem is called synchronously, so any exception it throws is caught
                // directly by the catch below and becomes a 500.
                var ecosystemResult = _ecoSystemService.GetEcosystem(id, baseContainerInfo.MeldaRixUrl, baseContainerInfo.ZoneId, baseContainerInfo.OwnerId);

                return Results.Json(ecosystemResult, (System.Text.Json.JsonSerializerOptions)null, (string)null, 200);
            }
            catch (Exception ex)
            {
                _logger.LogError($"Exception thrown in GetEcosystem for id: {id}, logId: {logId}, " + $"\nException: {ex.ToString()}");
                return HttpContext.InternalServerError();
            }
        }

    }
}
