/*
 * Serves the WOPI container endpoints: a POST that creates a child container or file, and GETs
 * that list a container's ancestry and children, each under two route prefixes. Every endpoint
 * first records metrics from the request's operation context. It then awaits the MeldaRix
 * authentication check on baseContainerInfo, and if that check fails it returns only the check's
 * status code. Otherwise the work goes to the shared ContainerService, always reached through a
 * property that stamps the current correlation id onto the service before use. CreateChildItem
 * reads the naming and overwrite headers and maps the service's result onto WOPI response headers
 * and bodies.
 */
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web;
using System.Web.Http;
using MeldaRix.Storage.Wopi.Configuration;
using MeldaRix.Storage.Wopi.Context;
using MeldaRix.Storage.Wopi.Extensions;
using MeldaRix.Storage.Wopi.Models.Http;
using MeldaRix.Storage.Wopi.Server.BusinessLogic.Configuration;
using MeldaRix.Storage.Wopi.Server.BusinessLogic.Constants;
using MeldaRix.Storage.Wopi.Server.BusinessLogic.Context;
using MeldaRix.Storage.Wopi.Server.BusinessLogic.Models;
using MeldaRix.Storage.Wopi.Server.BusinessLogic.Operations;
using MeldaRix.Storage.Wopi.Server.BusinessLogic.Services;
using log4net;
using MeldaRix.Storage.Wopi.Models.BaseInfo;
using MeldaRix.Storage.Wopi.Models.OfficeModels;
using MeldaRix.Storage.Wopi.Server.BusinessLogic;
using static MeldaRix.Storage.Wopi.Operations.Logger;

namespace MeldaRix.Storage.Wopi.Controllers
{
    [WopiActionFilter]
    public class ContainersController : ApiController
    {
        /// <summary>
        /// Every endpoint reads this and passes it to the authentication check and the service.
        /// Nothing in this class assigns it, so it stays null unless it is set from outside before
        /// the action runs.
        /// </summary>
        public BaseContainerInfo? baseContainerInfo;
        public HttpContext? httpContext;

        private static ILog Log = GetLogger(typeof(ContainersController));
        private readonly ContainerService _containerService;
        private readonly EcoSystemService _ecoSystemService;
        /// <summary>
        /// This is only forwarded to service calls and log messages, and a null value is passed on
        /// unchanged.
        /// </summary>
        public string? logId;
        private readonly IOperationContextService _operationContextService;
        private readonly IConfig _domainConfig;

        /// <summary>
        /// This property resets the correlation id on every read, so each service call made through
        /// it carries the id from the current baseContainerInfo, or null when that field is null.
        /// Going to _containerService directly would keep whatever id was set last.
        /// </summary>
        private ContainerService ContainerService
        {
            get
            {
                _containerService.apiHelper.SetCorrelationId(baseContainerInfo?.MeldaRixCorrelationId);
                return _containerService;
            }
        }

        private EcoSystemService EcoSystemService
        {
            get
            {
                _ecoSystemService.apiHelper.SetCorrelationId(baseContainerInfo?.MeldaRixCorrelationId);
                return _ecoSystemService;
            }
        }

        /// <summary>
        /// The config and both services are built for each controller instance, and both services
        /// receive the same domain config object.
        /// </summary>
        public ContainersController()
        {
            _operationContextService = new OperationContextService();
            _domainConfig = new WopiConfig().ToDomainConfig();
            _containerService = new ContainerService(_domainConfig);
            _ecoSystemService = new EcoSystemService(_domainConfig);
        }


        [AcceptVerbs("POST")]
        [Route("wopi/containers/{id}")]
        [Route("wopiserver/wopi/containers/{id}")]
        public async Task<HttpResponseMessage> PerformContainerOperations(string id)
        {
            var context = _operationContextService.Get(Request).WithId(id);
            // The null-conditional chain lets this endpoint run with no authenticated user, as do
            // the two GET endpoints below.
            MetricsUtils.LogDataForMetrics(context.WithUserId(httpContext?.GetAuthenticatedUser()?.UserId)
                .WithOperation("PerformContainerOperations"));
            // A failed check ends the request here with just the converted status code and no
            // body, and the service is never called.
            var callingError = await WopiRequestHelper.CheckMeldaRixAuthentication(baseContainerInfo, context);
            if (!callingError.Status)
                return Request.CreateResponse(ConversionHelper.GetHttpStatusCode(callingError.StatusCode));

            // When the header is absent or names any other operation, neither case matches and
            // control falls through to the error path below.
            if (Request.TryGetXWopiOverride(out var fileOperation))
                switch (fileOperation)
                {
                    case WopiConstants.ContainerOperation.CreateChildContainer:
                    case WopiConstants.ContainerOperation.CreateChildFile:
                        // Both operations share one handler, which only tells them apart when it
                        // picks which details object to return.
                        return await CreateChildItem(id, fileOperation);
                }

            Log.ErrorFormat("Unknown X-WOPI-Override header value:{0} - PerformContainerOperations, logId: {1}",
                fileOperation,
                logId);
            // The NotImplemented status goes through GetErrorResponse and ConversionHelper, so the
            // code sent is whatever that conversion yields. The error object itself is not put in
            // the body.
            var errorResult = new CheckResponseResult
            {
                HttpStatusCode = HttpStatusCode.NotImplemented
            }.GetErrorResponse();
            return Request.CreateResponse(ConversionHelper.GetHttpStatusCode(errorResult.StatusCode));
        }

        [AcceptVerbs("GET")]
        [Route("wopi/containers/{id}/ancestry")]
        [Route("wopiserver/wopi/containers/{id}/ancestry")]
        public async Task<HttpResponseMessage> EnumerateAncestors(string id)
        {
            var context = _operationContextService.Get(Request).WithId(id);
            // This tolerates a null httpContext or authenticated user, like the POST
            // endpoint above.
            MetricsUtils.LogDataForMetrics(context.WithUserId(httpContext?.GetAuthenticatedUser()?.UserId)
                .WithOperation("EnumerateAncestors"));
            var callingError = await WopiRequestHelper.CheckMeldaRixAuthentication(baseContainerInfo, context);
            if (!callingError.Status)
                return Request.CreateResponse(ConversionHelper.GetHttpStatusCode(callingError.StatusCode));

            // There is no null check here, so whatever the service returns is sent with 200 OK.
            var ancestry = await ContainerService.EnumerateAncestors(id, baseContainerInfo, logId);
            return Request.CreateResponse(HttpStatusCode.OK, ancestry);
        }

        [AcceptVerbs("GET")]
        [Route("wopi/containers/{id}/children")]
        [Route("wopiserver/wopi/containers/{id}/children")]
        public async Task<HttpResponseMessage> EnumerateChildrenAsync(string id)
        {
            var context = _operationContextService.Get(Request).WithId(id);
            MetricsUtils.LogDataForMetrics(context.WithUserId(httpContext?.GetAuthenticatedUser()?.UserId)
                .WithOperation("EnumerateChildren"));
            var callingError = await WopiRequestHelper.CheckMeldaRixAuthentication(baseContainerInfo, context);
            if (!callingError.Status)
                return Request.CreateResponse(ConversionHelper.GetHttpStatusCode(callingError.StatusCode));

            // An absent filter header becomes an empty string, so the service never receives null
            // for the filter.
            var filterList = Request.GetRequestHeaderCombinedValue("X-WOPI-FileExtensionFilterList") ?? string.Empty;
            var childrenInfo = await ContainerService.EnumerateChildrenAsync(id, baseContainerInfo, filterList, logId);
            // A null result from the service is the only case that is mapped to 500.
            return childrenInfo == null
                ? Request.CreateResponse(HttpStatusCode.InternalServerError)
                : Request.CreateResponse(HttpStatusCode.OK, childrenInfo);
        }

        /// <summary>
        /// CREATE_CHILD_CONTAINER / CREATE_CHILD_FILE: the name comes from X-WOPI-SuggestedTarget or
        /// X-WOPI-RelativeTarget (not both), the file contents from the request body.
        /// </summary>
        private async Task<HttpResponseMessage> CreateChildItem(string id, string operation)
        {
            var suggestedTarget = Request.GetRequestHeaderCombinedValue("X-WOPI-SuggestedTarget") ?? string.Empty;
            var relativeTarget = Request.GetRequestHeaderCombinedValue("X-WOPI-RelativeTarget") ?? string.Empty;
            var overwriteValue = Request.GetRequestHeaderCombinedValue("X-WOPI-OverwriteRelativeTarget");
            // bool.Parse accepts only true or false in any letter case. An absent or empty header
            // means false and "True" means true, while a value such as "yes" throws
            // FormatException instead of producing a response.
            var overwrite = !string.IsNullOrEmpty(overwriteValue) && bool.Parse(overwriteValue);
            // Sending both naming headers is refused with 501 before the body is read.
            if (!string.IsNullOrEmpty(suggestedTarget) && !string.IsNullOrEmpty(relativeTarget))
                return Request.CreateResponse(HttpStatusCode.NotImplemented);

            // Relative mode is chosen whenever SuggestedTarget is empty, even when RelativeTarget
            // is empty too. For example, SuggestedTarget "a.docx" with no RelativeTarget sends
            // "a.docx" with relativeMode false, while sending neither header passes an empty name
            // with relativeMode true.
            var relativeMode = string.IsNullOrEmpty(suggestedTarget);
            var body = await Request.Content.ReadAsStreamAsync();
            var result = await ContainerService.CreateChildItem(body, id, logId, operation, baseContainerInfo,
                relativeMode ? relativeTarget : suggestedTarget, overwrite, relativeMode);

            // The response is built up front so the 400 and 409 branches can add headers to it.
            // The 200 branch discards it and builds a fresh response carrying the details, and any
            // other status is returned as this bare response.
            var response = Request.CreateResponse(result.StatusCode);
            if (result.StatusCode == HttpStatusCode.BadRequest)
                response.Headers.Add("X-WOPI-InvalidContainerNameError", result.ExceptionMessage);
            else if (result.StatusCode == HttpStatusCode.Conflict)
            {
                if (!string.IsNullOrWhiteSpace(result.ExistingLockId))
                    response.Headers.Add("X-WOPI-Lock", result.ExistingLockId);
                // The conflict message goes in the body, or an empty string when the service gave
                // none.
                response.Content = new StringContent(result.ExceptionMessage ?? string.Empty);
            }
            else if (result.StatusCode == HttpStatusCode.OK)
            {
                // The cast to object gives both branches of the conditional a common type.
                object details = operation == WopiConstants.ContainerOperation.CreateChildContainer
                    ? result.ContainerDetails
                    : (object)result.FileDetails;
                // A 200 from the service that lacks the matching details object is turned into a
                // 500.
                return details == null
                    ? Request.CreateResponse(HttpStatusCode.InternalServerError)
                    : Request.CreateResponse(HttpStatusCode.OK, details);
            }
            return response;
        }
    }
}
