/*
 * Carries the bootstrapper's reply for any ecosystem operation in a single shape, read with
 * Json.NET. The caller reads the members its operation sets and finds the rest null. The access
 * token, root container and WOPI source each arrive wrapped in a single-member class, matching the
 * nesting of the JSON.
 */
using MeldaRix.Storage.Wopi.Models.BaseInfo;
using Newtonsoft.Json;

namespace MeldaRix.Storage.Wopi.Models.OfficeModels
{
    /// <summary>
    /// The MeldaRix WOPI bootstrapper's answer to an X-WOPI-EcosystemOperation request. Each
    /// operation fills only the members it concerns.
    /// </summary>
    public class BootStrapOperationsResult
    {
        /// <summary>
        /// Reaching the token takes three steps:
        /// {"BootStrapAccessTokenInfo":{"AccessTokenInfo":{"AccessToken":"t"}}} gives
        /// result.BootStrapAccessTokenInfo.AccessTokenInfo.AccessToken == "t".
        /// </summary>
        [JsonProperty("BootStrapAccessTokenInfo")]
        public BootStrapAccessTokenInfo BootStrapAccessTokenInfo { get; set; }

        [JsonProperty("BootStrapRootContainerInfo")]
        public BootStrapRootContainerInfo BootStrapRootContainerInfo { get; set; }

        [JsonProperty("BootStrapWopiSrcInfo")]
        public BootStrapWopiSrcInfo BootStrapWopiSrcInfo { get; set; }

        [JsonProperty("BaseFileInfo")]
        public BaseFileInfo BaseFileInfo { get; set; }

        /// <summary>
        /// The SF-prefixed values are plain strings, kept exactly as sent.
        /// </summary>
        [JsonProperty("SFHostContext")]
        public string SFHostContext { get; set; }

        [JsonProperty("SFLockId")]
        public string SFLockId { get; set; }

        [JsonProperty("SFLatestFileId")]
        public string SFLatestFileId { get; set; }

        [JsonProperty("SFLatestFileHash")]
        public string SFLatestFileHash { get; set; }

        [JsonProperty("SFDownloadUrl")]
        public string SFDownloadUrl { get; set; }

        [JsonProperty("SFItemStreamId")]
        public string SFItemStreamId { get; set; }

        [JsonProperty("ItemName")]
        public string ItemName { get; set; }

        [JsonProperty("WopiEndpoint")]
        public string WopiEndpoint { get; set; }
    }

    /// <summary>
    /// Each wrapper class matches exactly one level of JSON nesting; dropping one would shift the
    /// path, and its member would then read as null.
    /// </summary>
    public class BootStrapAccessTokenInfo
    {
        [JsonProperty("AccessTokenInfo")]
        public AccessTokenInfo AccessTokenInfo { get; set; }
    }

    public class AccessTokenInfo
    {
        [JsonProperty("AccessToken")]
        public string AccessToken { get; set; }
    }

    public class BootStrapRootContainerInfo
    {
        [JsonProperty("RootContainerInfo")]
        public ContainerDetails RootContainerInfo { get; set; }
    }

    public class BootStrapWopiSrcInfo
    {
        [JsonProperty("WopiSrcInfo")]
        public WopiSrcInfo WopiSrcInfo { get; set; }
    }
}
