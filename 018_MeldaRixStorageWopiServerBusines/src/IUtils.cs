/*
 * Declares helpers that build zone ids, access tokens and MeldaRix API URLs, and that classify
 * share requests. Only the new access token fetch is asynchronous. The other members return
 * strings or flags computed from their arguments. Share checks come in two steps: IsShareRequest
 * gives a nullable answer from a user name, while the view and edit checks take a plain bool. A
 * caller must therefore settle the null case before using them.
 */
using MeldaRix.Storage.Wopi.Models.BaseInfo;
using MeldaRix.Storage.Wopi.Server.BusinessLogic.Operations;
using System.Threading.Tasks;

namespace MeldaRix.Storage.Wopi.Server.BusinessLogic
{
    /// <summary>
    /// Helpers for zone ids, access tokens, MeldaRix API URLs and share-request detection.
    /// </summary>
    public interface IUtils
    {
        /// <summary>
        /// botId is optional and defaults to null.
        /// </summary>
        string GetCompleteZoneId(string zoneId, string botId = null);

        bool ShouldWorkInCoAuthMode(bool coauthEnabled);

        bool IsPartialAccessToken(string accessToken);

        string CreatePartialAccessToken(string ownerId, string zoneId, string meldarixUrl, string streamId);

        /// <summary>
        /// This is the only member that returns a Task. Every argument is a string, so the order
        /// given here must be kept.
        /// </summary>
        Task<string> GetNewAccessTokenFromMeldaRixAsync(string streamId, string zoneId, string meldaRixUrl, string ownerId, string logId, string meldaRixCorrelationId);

        string GetMeldaRixDomain(string meldaRixControlPlane);

        string ValidateUrl(string url);

        string GetUtf8EncodedString(string streamId, string logId, string inputString);

        string CreateMeldaRixApiUrl(string meldaRixUrl);

        string CreateMeldaRixDownloadApiUrl(string id, string meldaRixUrl, string zoneId, string userId, string botId, string meldaRixCorrelationId);

        /// <summary>
        /// This overload has no share id. The overload below takes one through
        /// CreateBootstrapperUrlRequest.
        /// </summary>
        string CreateMeldaRixWopiBootStrapperApiUrl(string meldaRixUrl, string zoneId, string userId, string streamId, string logId, string parentStreamId, string meldaRixCorrelationId);

        string CreateMeldaRixWopiBootStrapperApiUrl(string meldaRixUrl, CreateBootstrapperUrlRequest request);

        /// <summary>
        /// Nullable result, so a third state besides true and false can come back.
        /// </summary>
        bool? IsShareRequest(string userName);

        (bool isValidUser, string shareId, string sessionId) ExtractUserInfo(string userInfo);

        /// <summary>
        /// Takes the share flag already resolved together with the WOPI action. The edit check
        /// below has the same shape.
        /// </summary>
        bool IsShareViewRequest(bool isShareRequest, string wopiAction);

        bool IsShareEditRequest(bool isShareRequest, string wopiAction);

        string GetShareIdFromBaseFileInfoIfExists(BaseFileInfo baseFileInfo);

        string GetUserIdFromBaseFileInfo(BaseFileInfo baseFileInfo);
    }
}
