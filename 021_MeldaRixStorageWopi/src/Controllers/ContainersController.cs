using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web;
using System.Web.Http;
using MeldaRix.Storage.Wopi.Configuration;
using MeldaRix.Storage.Wopi.Context;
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
        public BaseContainerInfo? baseContainerInfo;
        public HttpContext? httpContext;

        private static ILog Log = GetLogger(typeof(ContainersController));
        private readonly ContainerService _containerService;
        private readonly EcoSystemService _ecoSystemService;
        public string? logId;
        private readonly IOperationContextService _operationContextService;
        private readonly IConfig _domainConfig;

        private ContainerService ContainerService
        {
            get
            {
                // Every access goes through here so the correlation id of the current request is
                // stamped on the helper before each call; reading the field directly would send a
                // stale or missing id.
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
        /// The configuration and services are built once per controller instance, which Web API
        /// creates per request.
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
            // The null-conditional chain lets this endpoint run with no authenticated user, while
            // the two GET endpoints below dereference directly and would throw instead.
            MetricsUtils.LogDataForMetrics(context.WithUserId(httpContext?.GetAuthenticatedUser()?.UserId)
                .WithOperation("PerformContainerOperations"));
            // Authentication is checked after metrics are logged, so rejected calls still appear
            // in metrics.
            var callingError = await WopiRequestHelper.CheckMeldaRixAuthentication(baseContainerInfo, context);
            if (!callingError.Status)
                return Request.CreateResponse(ConversionHelper.GetHttpStatusCode(callingError.StatusCode));

            // When the header is absent, or its value matches neither case, execution falls
            // through to the 501 response below.
            if (Request.TryGetXWopiOverride(out var fileOperation))
                switch (fileOperation)
                {
                    case WopiConstants.ContainerOperation.CreateChildContainer:
                        return Request.CreateResponse(
                            await ContainerService.CreateChildContainer(id, baseContainerInfo, logId));
                    case WopiConstants.ContainerOperation.CreateChildFile:
                        return Request.CreateResponse(
                            await ContainerService.CreateChildFile(id, baseContainerInfo, logId));
                }

            // fileOperation may be unset here when the header was missing, so the log can show an
            // empty value.
            Log.ErrorFormat("Unknown X-WOPI-Override header value:{0} - PerformContainerOperations, logId: {1}",
                fileOperation,
                logId);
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
            // This throws when httpContext or the authenticated user is null, unlike the POST
            // endpoint above.
            MetricsUtils.LogDataForMetrics(context.WithUserId(httpContext.GetAuthenticatedUser().UserId)
                .WithOperation("EnumerateAncestors"));
            var callingError = await WopiRequestHelper.CheckMeldaRixAuthentication(baseContainerInfo, context);
            if (!callingError.Status)
                return Request.CreateResponse(ConversionHelper.GetHttpStatusCode(callingError.StatusCode));

            var ancestry = await ContainerService.EnumerateAncestors(id, baseContainerInfo, logId);
            // The status code comes from the service result, so a failed lookup still returns its
            // own code with the result body, which may be null.
            return Request.CreateResponse(ConversionHelper.GetHttpStatusCode(ancestry.StatusCode),
                ancestry.Result!);
        }

        [AcceptVerbs("GET")]
        [Route("wopi/containers/{id}/children")]
        [Route("wopiserver/wopi/containers/{id}/children")]
        public async Task<HttpResponseMessage> EnumerateChildrenAsync(string id)
        {
            var context = _operationContextService.Get(Request).WithId(id);
            MetricsUtils.LogDataForMetrics(context.WithUserId(httpContext.GetAuthenticatedUser().UserId)
                .WithOperation("EnumerateChildren"));
            var callingError = await WopiRequestHelper.CheckMeldaRixAuthentication(baseContainerInfo, context);
            if (!callingError.Status)
                return Request.CreateResponse(ConversionHelper.GetHttpStatusCode(callingError.StatusCode));

            var childrenResult = await ContainerService.EnumerateChildren(id, baseContainerInfo, logId);
            // The same pattern as ancestry: the service status passes through unchanged.
            return Request.CreateResponse(ConversionHelper.GetHttpStatusCode(childrenResult.StatusCode),
                childrenResult.Result!);
        }
    }
}
