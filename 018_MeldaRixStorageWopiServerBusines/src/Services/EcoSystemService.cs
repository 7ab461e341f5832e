/*
 * Produces the WOPI ecosystem entry point and answers ecosystem-level lookups for the root
 * container and for a file's WopiSrc. GetEcosystem builds a URL on the configured WOPI server
 * carrying a token made from owner, account URL, zone and correlation id. The other two methods
 * take that decoded info back, complete the zone id with Utils, and call the storage API through
 * ApiHelper.
 */
using log4net;
using MeldaRix.Api.Client.Exceptions;
using MeldaRix.Api.Client.Extensions;
using MeldaRix.Api.Client.Models;
using MeldaRix.Api.Client.Requests;
using MeldaRix.Libraries.Common;
using MeldaRix.Storage.Wopi.Models.BaseInfo;
using MeldaRix.Storage.Wopi.Models.Http;
using MeldaRix.Storage.Wopi.Models.OfficeModels;
using MeldaRix.Storage.Wopi.Server.BusinessLogic.Configuration;
using MeldaRix.Storage.Wopi.Server.BusinessLogic.Operations;
using MeldaRix.Storage.Wopi.Server.BusinessLogic.Security;
using System;
using System.Threading.Tasks;

namespace MeldaRix.Storage.Wopi.Server.BusinessLogic.Services
{
    public class EcoSystemService
    {
        // this will be initialized by constructor
        private readonly IAccessTokenGeneratorFactory _tokenGeneratorFactory;
        /// <summary>
        /// Created once from the factory in the constructor and used for every ecosystem token.
        /// </summary>
        private readonly IAccessTokenGenerator _tokenGenerator;

        public ApiHelper apiHelper;
        private Utils utils;

        // this will be initialized by constructor
        private readonly IConfig _config;

        public EcoSystemService(IConfig config)
        {
            _config = config;
            _tokenGeneratorFactory = new AccessTokenGeneratorFactory(_config);
            _tokenGenerator = _tokenGeneratorFactory.Create();
            this.utils = new Utils(_config);
            this.apiHelper = new ApiHelper(_config);
        }

        /// <summary>
        /// Appends the token to the configured server URL, with trailing slashes or backslashes
        /// removed, plus "/WopiServer/wopi/ecosystem?access_token=".
        /// </summary>
        public UrlInfo GetEcosystem(string streamId, string meldarixUrl, string zoneId, string userId, string meldaRixCorrelationId)
        {
            var entrypoint = new UrlInfo();
            string accessToken = GetEcoSystemAccessToken(streamId, meldarixUrl, zoneId, userId, meldaRixCorrelationId);
            // A null token concatenates as empty, so the URL then ends in "access_token=" and
            // nothing follows it.
            entrypoint.Url = _config.WopiServerUrl.TrimEnd(new char[] { '\\', '/' }) + "/WopiServer/wopi/ecosystem?access_token=" + accessToken;
            return entrypoint;
        }

        private string GetEcoSystemAccessToken(string streamId, string meldaRixUrl, string zoneId, string userId, string meldaRixCorrelationId)
        {
            // The token carries only owner, account URL, zone and correlation id, with no folder or permission
            // flags.
            var containerInfo = new BaseEcoSystemInfo()
            {
                OwnerId = userId,
                MeldaRixUrl = meldaRixUrl,
                ZoneId = zoneId,
                MeldaRixCorrelationId = meldaRixCorrelationId,
            };

            // generate a self-contained accessToken
            string accessToken = _tokenGenerator.GenerateFullToken(containerInfo);

            if (string.IsNullOrEmpty(accessToken))
            {
                Log.Error("Access token null or empty in GetEcoSystemAccessToken() for stremId: " + streamId);
                return null;
            }

            return accessToken;
        }

        /// <summary>
        /// Takes the root container info from the bootstrap result's nested RootContainerInfo, with
        /// the account URL's trailing separators removed.
        /// </summary>
        public async Task<ContainerDetails> GetRootContainer(BaseEcoSystemInfo baseEcosystemInfo, string logId)
        {
            string zoneId = this.utils.GetCompleteZoneId(baseEcosystemInfo.ZoneId, null);
            BootStrapOperationsResult bootStrapResult = await apiHelper.GetRootContainerAsync(baseEcosystemInfo.MeldaRixUrl.TrimEnd(new char[] { '\\', '/' }), zoneId, baseEcosystemInfo.OwnerId, logId);
            return bootStrapResult.BootStrapRootContainerInfo.RootContainerInfo;
        }

        public async Task<WopiSrcInfo> GetFileWopiSrc(BaseEcoSystemInfo baseEcosystemInfo, string xWopiHostNativeFileName, string logId)
        {
            string zoneId = this.utils.GetCompleteZoneId(baseEcosystemInfo.ZoneId, null);

            // A new ApiHelper is created for each call, so setting CorrelationId here does not
            // change the shared apiHelper field that other requests use.
            var tempApiHelper = new ApiHelper(_config);
            tempApiHelper.CorrelationId = baseEcosystemInfo.MeldaRixCorrelationId;      // because of the inheritance, we have to set the property on ApiHelper class for client to include the updated value in the requests to SF  
            BootStrapOperationsResult response = await tempApiHelper.GetFileWopiSrcAsync(baseEcosystemInfo.MeldaRixUrl.TrimEnd(new char[] { '\\', '/' }), zoneId, baseEcosystemInfo.OwnerId, xWopiHostNativeFileName, logId);

            // A null response is logged and returned as null. Otherwise the nested WopiSrcInfo is
            // returned as-is.
            if (response != null)
            {
                return response.BootStrapWopiSrcInfo.WopiSrcInfo;
            }

            Log.ErrorFormat("BootStrapOperationResponse null in GetFileWopiSrc() for xWopiHostNativeFileName: {0}, logId: {1}", xWopiHostNativeFileName, logId);
            return null;
        }

        # region private fields
        private static readonly ILog Log = LogManager.GetLogger(typeof(EcoSystemService));

        #endregion
    }
}
