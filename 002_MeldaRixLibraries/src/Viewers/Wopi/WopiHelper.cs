/*
 * Pushes zone storage settings to a remote V3 API, and checks that an Office Online server answers
 * its WOPI discovery endpoint. UpdateZoneMetadata logs each setting, builds the zone metadata URL
 * from the auth service's base URL, opens an authenticated HTTP client and posts the settings
 * array; every failure is logged and becomes false. CheckOfficeOnlineConnectivity is static and
 * independent: it normalizes the entered URL and reports a user-facing message through its out
 * parameter.
 */
using System;
using System.Net;
using MeldaRix.Libraries.StorageCenter;
using MeldaRix.Libraries.StorageCenter.V3APIUtils;

namespace MeldaRix.Libraries.Viewers.Wopi
{
    public class WopiHelper : IWopiHelper
    {
        private readonly IMeldaRixAuthService _meldaRixAuthService;
        private readonly IProxyServiceHelpers _proxyServiceHelpers;
        /// <summary>
        /// Both dependencies are optional. When the auth service is defaulted, it is built on the
        /// same helpers instance stored here, so the SetUrl call below acts on the object that
        /// service holds.
        /// </summary>
        public WopiHelper(IMeldaRixAuthService meldaRixAuthService = null, IProxyServiceHelpers proxyServiceHelpers = null)
        {
            _proxyServiceHelpers = proxyServiceHelpers ?? new ProxyServiceHelpers();
            _meldaRixAuthService = meldaRixAuthService ?? new MeldaRixAuthService(_proxyServiceHelpers);
        }
        public bool UpdateZoneMetadata(string zoneId, OnPremise.ZoneStorageConfig[] metadata)
        {
            LogManager.WriteLog(LogLevel.Normal, LogMessageType.Information, "Inside UpdateWopiUrlZoneInfo(" + zoneId);

            // A null or empty zone id returns false before any metadata logging or network call.
            if (string.IsNullOrEmpty(zoneId)) 
            {
                LogManager.WriteLog(LogLevel.High, LogMessageType.Error, "WopiHelper::UpdateZoneMetadata: ZoneId is empty - return False.");
                return false;
            }

            try
            {
                // A null metadata array throws in this loop, and the catch below turns that into
                // false.
                LogMetadata(metadata);

                // get rest request info
                var meldaRixUrl = CreateSfV3MetadataUrl(zoneId);
                // The client and the response are both disposed by their using blocks, including
                // on the early return.
                using (var client = _meldaRixAuthService.CreateHttpClient(meldaRixUrl, OnPremise.authID))
                {
                    _proxyServiceHelpers.SetUrl(meldaRixUrl);
                    LogManager.WriteLog(LogLevel.Normal, LogMessageType.Information, "WopiHelper::UpdateZoneMetadata: meldaRixUrl: " + meldaRixUrl);

                    // perform request
                    using (var response = ProxyServiceHelpers.PostRequest(client, string.Empty, metadata))
                    {
                        // Only a non-success status counts as failure; the response body is never
                        // read.
                        if (response.IsSuccessStatusCode == false)
                        {
                            // log failure
                            LogManager.WriteLog(LogLevel.High, LogMessageType.Error, "WopiHelper::UpdateZoneMetadata: Failed to create or update zone info " + zoneId + ": " + response.ReasonPhrase);
                            return false;
                        }
                    }
                }

                LogManager.WriteLog(LogLevel.Normal, LogMessageType.Information, "End UpdateZoneMetadata");
            }
            catch (Exception ex)
            {
                LogManager.WriteLog(LogLevel.High, LogMessageType.Error, "WopiHelper::UpdateZoneMetadata: exception: " + ex.ToString());
                return false;
            }
            // Reached only after the post returned a success status.
            return true;
        }

        private static void LogMetadata(OnPremise.ZoneStorageConfig[] metadata)
        {
            foreach (OnPremise.ZoneStorageConfig item in metadata)
            {
                LogManager.WriteLog(LogLevel.Normal, LogMessageType.Information, "key: " + item.Name + ", value: " + item.Value + ", isPublic: " + item.IsPublic);
            }
        }

        private string CreateSfV3MetadataUrl(string zoneId)
        {
            // For zone id z1 the URL is the base URL + "/Zones(z1)/Metadata". The id is inserted
            // as it is, without escaping.
            return $"{_meldaRixAuthService.GetMeldaRixV3ApiBaseUrl()}/Zones({zoneId})/Metadata";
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
                if (requestUri.StartsWith("http://", StringComparison.OrdinalIgnoreCase))
                {
                    err = "Office Online URL should start with https:// and not http://";
                    return false;
                }
                if (!requestUri.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                {
                    requestUri = "https://" + requestUri;
                }

                var discoveryRequestUri = $"{requestUri.TrimEnd('/')}/hosting/discovery";

                WebRequest request = WebRequest.Create(discoveryRequestUri);
                // GetResponse throws WebException for error statuses, which then land in the
                // catch. Only 200 counts as reachable; any other success code falls through to the
                // generic message.
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                {
                    if (response.StatusCode == HttpStatusCode.OK)
                    {
                        err = string.Empty;
                        return true;
                    }
                }

                err = "Please enter a valid Office Online URL";
                return false;
            }
            catch (Exception ex)
            {
                // The user sees the same message for every failure; the exception detail goes only
                // to the log.
                err = "Please enter a valid Office Online URL";
                LogManager.WriteLog(LogLevel.High, LogMessageType.Error, "Office Online URL not valid: " + ex.Message);
                return false;
            }
        }
    }
}
