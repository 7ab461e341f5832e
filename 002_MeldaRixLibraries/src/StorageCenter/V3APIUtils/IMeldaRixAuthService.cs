using System.Net.Http;

namespace MeldaRix.Libraries.StorageCenter.V3APIUtils
{
    public interface IMeldaRixAuthService
    {
        /// <summary>
        /// The account's web address (the configured MeldaRix URL), ending in "/".
        /// </summary>
        string GetMeldaRixUrl(bool getNewUrl = false);

        /// <summary>
        /// The v3 API base ("https://account.sf-api.com/sf/v3") for sfHost, or for the configured
        /// MeldaRix URL when sfHost is empty.
        /// </summary>
        string GetMeldaRixV3ApiBaseUrl(string sfHost = null);

        /// <summary>
        /// A client for baseUrl through the configured proxy that sends authId as the API auth cookie.
        /// </summary>
        HttpClient CreateHttpClient(string baseUrl, string authId);

        /// <summary>
        /// Stores the account's host as the MeldaRix URL when it passes the authority policy.
        /// </summary>
        bool TrySetSfAccountUrl(string sfAccountUrl);

        /// <summary>
        /// A v3 API client for the configured account that authenticates as the zone.
        /// </summary>
        MeldaRix.Api.Client.IInternalMeldaRixClient GetMeldaRixClient();
    }
}
