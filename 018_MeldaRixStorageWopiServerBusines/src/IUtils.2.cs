namespace MeldaRix.Storage.Wopi.Server.BusinessLogic
{
    using System.IO;
    using System.Threading.Tasks;
    using Newtonsoft.Json;
    using MeldaRix.Storage.Wopi.Models;
    using MeldaRix.Storage.Wopi.Models.BaseInfo;
    using MeldaRix.Storage.Wopi.Server.BusinessLogic.Configuration;
    using MeldaRix.Storage.Wopi.Server.BusinessLogic.Operations;
    using MeldaRix.Storage.Wopi.Server.BusinessLogic.Security;

    /// <summary>
    /// IUtils interface
    /// </summary>
    public interface IUtils
    {
        /// <summary>
        /// Gets a complete zone id.
        /// </summary>
        /// <param name="zoneId">zone id</param>
        /// <param name="botId">botid</param>
        /// <returns>complete zone id: bot => "bot.zoneid", else => zoneid</returns>
        string GetCompleteZoneId(string zoneId, string botId = null);

        /// <summary>
        /// Decides whether co-authoring applies, given the configured flag.
        /// </summary>
        bool ShouldWorkInCoAuthMode(bool coauthEnabled);

        /// <summary>
        /// Determines whether isPartialAccessToken.
        /// </summary>
        /// <param name="accessToken">access token</param>
        /// <returns>A bool value</returns>
        bool IsPartialAccessToken(string accessToken);

        /// <summary>
        /// Creates a partial Access Token
        /// </summary>
        /// <param name="ownerId">ownerId</param>
        /// <param name="zoneId">zoneId</param>
        /// <param name="meldarixUrl">MeldaRix URL</param>
        /// <returns>partial access token</returns>
        string CreatePartialAccessToken(string ownerId, string zoneId, string meldarixUrl);

        /// <summary>
        /// gets a new access token from meldarix with streamId or shareId.
        /// </summary>
        /// <param name="streamId">stream Id</param>
        /// <param name="zoneId">zone Id</param>
        /// <param name="meldaRixUrl">MeldaRix URL</param>
        /// <param name="ownerId">Owner's account/user id</param>
        /// <param name="logId">logId id</param>
        /// <param name="meldaRixCorrelationId">MeldaRix Correlation Id</param>
        /// <returns>new access token</returns>
        Task<string> GetNewAccessTokenFromMeldaRixAsync(string streamId, string zoneId, string meldaRixUrl, string ownerId, string logId, string meldaRixCorrelationId);

        /// <summary>
        /// Get MeldaRix Domain
        /// </summary>
        /// <param name="meldaRixControlPlane">MeldaRix Control Plane</param>
        /// <returns>string</returns>
        string GetMeldaRixDomain(string meldaRixControlPlane);

        /// <summary>
        /// Validates Url.
        /// </summary>
        /// <param name="url">Url</param>
        /// <returns>string</returns>
        string ValidateUrl(string url);

        /// <summary>
        /// Converts inputString to UTF-8 EncodedString
        /// </summary>
        /// <param name="streamId">stream Id</param>
        /// <param name="logId">logId id</param>
        /// <param name="inputString">inputString</param>
        /// <returns>UTF-8 EncodedString of the inputString</returns>
        string GetUtf8EncodedString(string streamId, string logId, string inputString);

        /// <summary>
        /// Creates a MeldaRix API url for an item.
        /// </summary>
        /// <param name="meldaRixUrl">Created url needs to be appended to this meldaRixUrl</param>
        /// <returns>API Url</returns>
        string CreateMeldaRixApiUrl(string meldaRixUrl);

        /// <summary>
        /// Creates a MeldaRix Download API URL
        /// </summary>
        /// <param name="id">unique identifier for an item or share</param>
        /// <param name="meldaRixUrl">Meldarix URL</param>
        /// <param name="zoneId">zoneId zone id</param>
        /// <param name="userId">Owner's account/user id</param>
        /// <param name="botId">id of active scan bot</param>
        /// <param name="meldaRixCorrelationId">MeldaRix Correlation Id</param>
        /// <returns>Download API URL</returns>
        string CreateMeldaRixDownloadApiUrl(string id, string meldaRixUrl, string zoneId, string userId, string botId, string meldaRixCorrelationId);

        /// <summary>
        /// Creates a bootstrapper url from platform.
        /// </summary>
        /// <param name="meldaRixUrl">meldaRixUrl</param>
        /// <param name="zoneId">zoneId</param>
        /// <param name="userId">userId</param>
        /// <param name="streamId">streamId</param>
        /// <param name="logId">logId</param>
        /// <param name="parentStreamId">parentStreamId</param>
        /// <param name="meldaRixCorrelationId">MeldaRix Correlation Id</param>
        /// <returns>bootstrapper url</returns>
        string CreateMeldaRixWopiBootStrapperApiUrl(string meldaRixUrl, string zoneId, string userId, string streamId, string logId, string parentStreamId, string meldaRixCorrelationId);

        /// <summary>
        /// Creates a bootstrapper url from platform.
        /// </summary>
        /// <param name="meldaRixUrl">Created url needs to be appended to this meldaRixUrl</param>
        /// <param name="request">bootstrapper operation request</param>
        /// <returns>bootstrapper url</returns>
        string CreateMeldaRixWopiBootStrapperApiUrl(string meldaRixUrl, CreateBootstrapperUrlRequest request);

        /// <summary>
        /// Determines whether the request is for a share or is for an official user
        /// </summary>
        /// <param name="userName">user name</param>
        /// <returns>isShareRequest if the request is for a share</returns>
        bool? IsShareRequest(string userName);

        /// <summary>
        /// Extracts the user information
        /// </summary>
        /// <param name="userInfo">userInfo</param>
        /// <returns>extracted user information</returns>
        (bool, string, string) ExtractUserInfo(string userInfo);

        /// <summary>
        /// Both share checks take the share flag and the WOPI action name; their action values are
        /// defined by the implementation.
        /// </summary>
        bool IsShareViewRequest(bool isShareRequest, string wopiAction);
        bool IsShareEditRequest(bool isShareRequest, string wopiAction);

        /// <summary>
        /// Gets the share id from base file info.
        /// </summary>
        /// <param name="baseFileInfo">baseFileInfo</param>
        /// <returns>share id if it exists; else returns null</returns>
        string GetShareIdFromBaseFileInfoIfExists(BaseFileInfo baseFileInfo);

        /// <summary>
        /// Counterpart of the share id lookup, reading the user id from the same file info.
        /// </summary>
        string GetUserIdFromBaseFileInfo(BaseFileInfo baseFileInfo);
    }
}
