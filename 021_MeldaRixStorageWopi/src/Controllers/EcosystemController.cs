/*
 * Serves the WOPI ecosystem endpoints: a GET that returns the owner's root container and a POST
 * that resolves a host-native file name into a WopiSrc. Both record metrics with
 * baseEcoSystemInfo's OwnerId and call EcoSystemService through a property that sets the current
 * correlation id first. Unlike the container endpoints, neither one runs a MeldaRix authentication
 * check here. The POST checks the X-WOPI-HostNativeFileName header against two URL patterns and
 * three Utils checks before it dispatches on X-WOPI-Override, and it answers 400 for anything it
 * cannot handle.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web.Http;
using log4net;
using MeldaRix.Storage.Wopi.Configuration;
using MeldaRix.Storage.Wopi.Context;
using MeldaRix.Storage.Wopi.Models.BaseInfo;
using MeldaRix.Storage.Wopi.Models.Http;
using MeldaRix.Storage.Wopi.Models.OfficeModels;
using MeldaRix.Storage.Wopi.Server.BusinessLogic;
using MeldaRix.Storage.Wopi.Server.BusinessLogic.Configuration;
using MeldaRix.Storage.Wopi.Server.BusinessLogic.Constants;
using MeldaRix.Storage.Wopi.Server.BusinessLogic.Context;
using MeldaRix.Storage.Wopi.Server.BusinessLogic.Models;
using MeldaRix.Storage.Wopi.Server.BusinessLogic.Operations;
using MeldaRix.Storage.Wopi.Server.BusinessLogic.Services;
using static MeldaRix.Storage.Wopi.Operations.Logger;

namespace MeldaRix.Storage.Wopi.Controllers
{
    [WopiActionFilter]
    public class EcosystemController : ApiController
    {
        /// <summary>
        /// Nothing in this class assigns this field, yet both endpoints dereference it with !, so
        /// it must be set before an action runs or reading OwnerId throws NullReferenceException.
        /// </summary>
        public BaseEcoSystemInfo? baseEcoSystemInfo;
        private readonly EcoSystemService _ecoSystemService;
        public string? logId;
        private readonly IOperationContextService _operationContextService;
        private readonly IConfig _domainConfig;

        private static ILog Log = GetLogger(typeof(EcosystemController));

        /// <summary>
        /// The correlation id is set from baseEcoSystemInfo on every read, so calls made through
        /// this property never reuse an id left over from an earlier assignment.
        /// </summary>
        private EcoSystemService EcoSystemService
        {
            get
            {
                _ecoSystemService.apiHelper.SetCorrelationId(baseEcoSystemInfo?.MeldaRixCorrelationId);
                return _ecoSystemService;
            }
        }

        public EcosystemController()
        {
            _operationContextService = new OperationContextService();
            _domainConfig = new WopiConfig().ToDomainConfig();
            _ecoSystemService = new EcoSystemService(_domainConfig);
        }

        [AcceptVerbs("GET")]
        [Route("wopi/ecosystem/root_container_pointer")]
        [Route("wopiserver/wopi/ecosystem/root_container_pointer")]
        public async Task<HttpResponseMessage> GetRootContainer()
        {
            MetricsUtils.LogDataForMetrics(_operationContextService.Get(Request)
                .WithUserId(baseEcoSystemInfo!.OwnerId)
                .WithOperation("GetRootContainer"));

            var rootContainer = await EcoSystemService.GetRootContainer(baseEcoSystemInfo, logId);
            // The root container is returned with 200 whatever the service yields, with no null
            // check.
            return Request.CreateResponse(HttpStatusCode.OK, rootContainer);
        }


        [AcceptVerbs("POST")]
        [Route("wopi/ecosystem")]
        [Route("wopiserver/wopi/ecosystem")]
        public async Task<HttpResponseMessage> GetFileWopiSrc()
        {
            var context = _operationContextService.Get(Request);
            MetricsUtils.LogDataForMetrics(context.WithUserId(baseEcoSystemInfo!.OwnerId)
                .WithOperation("GetFileWopiSrc"));

            // The file name is read and validated before the operation is checked, so an invalid
            // name gets a bare 400 even when the override value is unknown.
            if (Request.TryGetXWopiOverride(out var fileOperation))
            {
                string? xWopiHostNativeFileName = null;
                var xWopiHostNativeFileNameFound =
                    Request.Headers.TryGetValues(WopiConstants.Headers.WopiHostNativeFileName, out var headerValues);
                // Only the first value of the header is used when several are sent. If the header
                // is absent the name stays null and fails validation.
                if (xWopiHostNativeFileNameFound)
                    xWopiHostNativeFileName = headerValues?.FirstOrDefault();

                if (!ValidateXWopiHostNativeFileName(xWopiHostNativeFileName))
                    return Request.CreateResponse(HttpStatusCode.BadRequest);

                switch (fileOperation)
                {
                    case WopiConstants.EcosystemOperation.GetFileWopiSrc:
                        var wopiSrcResult = await EcoSystemService.GetFileWopiSrc(
                            baseEcoSystemInfo,
                            xWopiHostNativeFileName, logId);
                        // A null WopiSrc from the service becomes a 500 rather than an empty 200.
                        return wopiSrcResult == null
                            ? Request.CreateResponse(HttpStatusCode.InternalServerError)
                            : Request.CreateResponse(HttpStatusCode.OK, wopiSrcResult);
                }

                Log.ErrorFormat("Unknown X-WOPI-Override header value:{0} - GetFileWopiSrc, logId:{1}.",
                    fileOperation, logId);
            }
            else
            {
                Log.ErrorFormat("X-WOPI-Override header missing - GetFileWopiSrc, logId:{0}.", logId);
            }

            // An unknown override and a missing one both end up here and get a 400, this time with
            // the error result carrying BAD_REQUEST serialized as the body.
            var checkResponseResult = new CheckResponseResult
            {
                HttpStatusCode = HttpStatusCode.BadRequest,
                Error = new Error { Code = ErrorCodesHelper.BAD_REQUEST }
            }.GetErrorResponse();
            return Request.CreateResponse(
                ConversionHelper.GetHttpStatusCode(checkResponseResult.StatusCode),
                checkResponseResult);
        }

        private bool ValidateXWopiHostNativeFileName(
            string? xWopiHostNativeFileName)
        {
            // Null, empty and whitespace-only names are rejected before any pattern runs, which
            // also ensures the later uses of ! see a non-null value.
            if (string.IsNullOrWhiteSpace(xWopiHostNativeFileName))
            {
                Log.ErrorFormat("X-WOPI-HostNativeFileName is null - GetFileWopiSrc(). logId: {0}.", logId);
                return false;
            }

            var isSendFileModel = new Regex("https.*.(\\D{2}|\\D{3})/(d-s|d/|share).*")
                .Match(xWopiHostNativeFileName!).Success;
            var isWopiSrcModel = new Regex("https.*.(\\D{2}|\\D{3})/(#preview/|e/).*").Match(xWopiHostNativeFileName!).Success;
            // The name is accepted if any one of the five checks passes, and it is logged and
            // rejected only when all of them fail.
            if (!isWopiSrcModel && !isSendFileModel && !Utils.IsFile(xWopiHostNativeFileName!)
                                    && !Utils.IsFolder(xWopiHostNativeFileName!) &&
                                    !Utils.IsStreamID(xWopiHostNativeFileName!))
            {
                Log.ErrorFormat(
                    "X-WOPI-HostNativeFileName is invalid - GetFileWopiSrc(). X-WOPI-HostNativeFileName: {0}, logId: {1}.",
                    xWopiHostNativeFileName, logId);
                return false;
            }

            return true;
        }
    }
}
