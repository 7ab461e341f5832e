/*
 * Pushes a zone's storage metadata to the V3 API's Zones(id)/Metadata endpoint over an
 * authenticated HttpClient. Separately, it validates an Office Online server by requesting its
 * discovery page. Both public methods log failures and report them as a false return rather than
 * throwing.
 */
using MeldaRix.Libraries.StorageCenter;
using MeldaRix.Libraries.StorageCenter.V3APIUtils;
using System;
using System.Net;
using System.Net.Http;

namespace MeldaRix.Libraries.Viewers.Wopi
{
    public class WopiHelper : IWopiHelper
    {
        private readonly IMeldaRixAuthService _meldaRixAuthService;
        private readonly IProxyServiceHelpers _proxyServiceHelpers;

        /// <summary>
        /// The proxy helpers are resolved first because the default auth service is built from
        /// them, so both share one instance.
        /// </summary>
        public WopiHelper(IMeldaRixAuthService meldaRixAuthService = null, IProxyServiceHelpers proxyServiceHelpers = null)
        {
            _proxyServiceHelpers = proxyServiceHelpers ?? new ProxyServiceHelpers();
            _meldaRixAuthService = meldaRixAuthService ?? new MeldaRixAuthService(_proxyServiceHelpers);
        }

        /// <summary>
        /// Update Zone Metadata with Wopi Url.  Intended for use by external tools.
        /// </summary>
        /// <param name="zoneId">The zone id.</param>
        /// <returns>A value indicating if the zone info was updated</returns>
        public bool UpdateZoneMetadata(string zoneId, OnPremise.ZoneStorageConfig[] metadata)
        {
            LogManager.WriteLog(LogLevel.Normal, LogMessageType.Information, @"Inside UpdateWopiUrlZoneInfo(" + zoneId);

            // An empty zone id returns false before any metadata logging or network call.
            if (string.IsNullOrEmpty(zoneId))
            {
                LogManager.WriteLog(LogLevel.High, LogMessageType.Error, @"WopiHelper::UpdateZoneMetadata: ZoneId is empty - return False.");
                return false;
            }

            try
            {
                // Runs inside the try, so a null metadata array throws here and ends as a logged
                // false.
                LogMetadata(metadata);
                // For zone id z1 this yields the V3 base URL followed by /Zones(z1)/Metadata; the
                // id is inserted unescaped.
                var meldaRixUrl = CreateSfV3MetadataUrl(zoneId); //V3
                using (HttpClient client = _meldaRixAuthService.CreateHttpClient(meldaRixUrl, OnPremise.authID))
                {
                    _proxyServiceHelpers.SetUrl(meldaRixUrl);

                    LogManager.WriteLog(LogLevel.Normal, LogMessageType.Information, @"WopiHelper::UpdateZoneMetadata: meldaRixUrl: " + meldaRixUrl);

                    // Posts the whole metadata array with an empty relative path; the using blocks
                    // dispose both the client and the response.
                    using (var response = ProxyServiceHelpers.PostRequest<OnPremise.ZoneStorageConfig[]>(client, string.Empty, metadata))
                    {
                        // Any non-success status is logged with its reason phrase and reported as
                        // false.
                        if (!response.IsSuccessStatusCode)
                        {
                            LogManager.WriteLog(LogLevel.High, LogMessageType.Error,
                                @"WopiHelper::UpdateZoneMetadata: Failed to create or update zone info " + zoneId + @": " + response.ReasonPhrase);
                            return false;
                        }
                    }
                }

                LogManager.WriteLog(LogLevel.Normal, LogMessageType.Information, @"End UpdateZoneMetadata");
            }
            catch(Exception exc)
            {
                LogManager.WriteLog(LogLevel.High, LogMessageType.Error, @"WopiHelper::UpdateZoneMetadata: exception: " + exc);
                return false;
            }

            // Reached only when the post succeeded and nothing threw.
            return true;
        }


        private static void LogMetadata(OnPremise.ZoneStorageConfig[] metadata)
        {
            foreach (var item in metadata)
            {
                LogManager.WriteLog(LogLevel.Normal, LogMessageType.Information, $"key: {item.Name}, value: {item.Value}, isPublic: {item.IsPublic}");
            }
        }

        private string CreateSfV3MetadataUrl(string zoneId)
        {
            return _meldaRixAuthService.GetMeldaRixV3ApiBaseUrl() + @"/Zones(" + zoneId + ")/Metadata";
        }

        public static bool CheckOfficeOnlineConnectivity(string requestUri, out string err)
        {
            try
            {
                if (string.IsNullOrEmpty(requestUri))
                {
                    err = "Office Online URL cannot be empty.";
                    return false;
                }
                else if (requestUri.StartsWith("http://", StringComparison.OrdinalIgnoreCase))
                {
                    err = "Office Online URL should start with https:// and not http://";
                    return false;
                }
                else if (!requestUri.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                {
                    requestUri = "https://" + requestUri;
                }

                // GetResponse throws WebException for error statuses, so those land in the catch;
                // the else branch only sees non-OK success codes.
                if (((HttpWebResponse)WebRequest.Create(requestUri.TrimEnd('/') + "/hosting/discovery").GetResponse()).StatusCode == HttpStatusCode.OK)
                {
                    err = String.Empty;
                    return true;
                }
                else
                {
                    err = "Please enter a valid Office Online URL";
                    return false;
                }
            }
            catch(Exception exc)
            {
                // Uses the same user-facing message as the non-OK case; the exception detail goes
                // only to the log.
                err = "Please enter a valid Office Online URL";
                LogManager.WriteLog(LogLevel.High, LogMessageType.Error, @"Office Online URL not valid: " + exc.Message);
                return false;
            }
        }
    }
}
