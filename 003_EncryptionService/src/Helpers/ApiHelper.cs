/*
 * Wraps the platform REST calls the encryption service makes. Each public method builds a path
 * relative to sf/v3, passes it to SendAsync and parses the text that comes back. SendAsync picks
 * the base URL, signs the full URI with the zone's secret, attaches an optional JSON body and
 * returns the raw response text, throwing on any non-success status. No state is kept between
 * calls except the one static HttpClient.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using global::EncryptionService.Models;
using MeldaRix.Libraries.StorageCenter;
using MeldaRix.Libraries.V6Compatibility;
using MeldaRix.Security.ZoneAuthentication;
using MeldaRix.Security.ZoneAuthentication.UrlSigning;
using MeldaRix.StorageCenter.Common.Configuration;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace EncryptionService.Helpers
{
    /// <summary>
    /// Zone-signed calls to the platform API (sf/v3): the zone's expired secrets, its stored files' metadata,
    /// its subdomains, download links, and the encryption status reports.
    /// </summary>
    public class ApiHelper : IApiHelper
    {
        /// <summary>
        /// A single static HttpClient serves all instances, so connections are pooled rather than
        /// opened per call.
        /// </summary>
        private static readonly HttpClient Client = new HttpClient();

        public async Task<List<ZoneSecret>> GetExpiredZoneSecretsAsync(string zoneId)
        {
            var json = await SendAsync(HttpMethod.Get, null, $"Zones({zoneId})/ExpiredSecrets", null).ConfigureAwait(false);
            // Values unwraps a {"value": [...]} envelope, so an envelope and a bare array both
            // deserialize to the list.
            return Values(json).ToObject<List<ZoneSecret>>();
        }

        public async Task<Uri> GetDownloadUrlAsync(string itemid, string subdomain)
        {
            // redirect=false asks for the link as JSON; if DownloadUrl is missing, the null string
            // makes the Uri constructor throw.
            var json = await SendAsync(HttpMethod.Get, subdomain, $"Items({itemid})/Download?redirect=false", null).ConfigureAwait(false);
            return new Uri((string)JObject.Parse(json)["DownloadUrl"]);
        }

        public async Task SendEncryptionStatusAsync(string zoneId, bool isEncryptionNeeded, bool isMultitenant, bool wasEncryptionToggledBack, DateTime runTime)
        {
            // RunTime is converted to UTC, so the value sent does not depend on the host's time
            // zone.
            var body = new JObject
            {
                ["IsEncryptionNeeded"] = isEncryptionNeeded,
                ["IsMultiTenant"] = isMultitenant,
                ["WasEncryptionToggledBack"] = wasEncryptionToggledBack,
                ["RunTime"] = runTime.ToUniversalTime()
            };
            await SendAsync(HttpMethod.Post, null, $"Zones({zoneId})/EncryptionStatus", body).ConfigureAwait(false);
        }

        public async Task<ZoneFileMetadataBatch> GetFilesMetaDataAsync(string zoneId, DateTime creationMinDate, DateTime creationMaxDate, int batchSize, string minItemId, string subdomain)
        {
            // Both bounds are converted to UTC, formatted with the round-trip "o" pattern under
            // the invariant culture and escaped, since their ':' characters would otherwise go raw
            // into the query; a null minItemId is sent as an empty value.
            var query = $"Zones({zoneId})/FileMetadata?creationMinDate={Uri.EscapeDataString(creationMinDate.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture))}" +
                        $"&creationMaxDate={Uri.EscapeDataString(creationMaxDate.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture))}" +
                        $"&batchSize={batchSize}&minItemId={Uri.EscapeDataString(minItemId ?? string.Empty)}";
            var json = await SendAsync(HttpMethod.Get, subdomain, query, null).ConfigureAwait(false);
            return JsonConvert.DeserializeObject<ZoneFileMetadataBatch>(json);
        }

        public async Task<List<string>> GetSubdomainsForMultiTenantAsync(string zoneId)
        {
            var json = await SendAsync(HttpMethod.Get, null, $"Zones({zoneId})/Subdomains", null).ConfigureAwait(false);
            return Values(json).ToObject<List<string>>();
        }

        public async Task UpdateEncryptedFilesStatusAsync(string zoneId, long successCount, long failureCount, string minItemId)
        {
            var body = new JObject
            {
                ["SuccessCount"] = successCount,
                ["FailureCount"] = failureCount,
                ["MinItemId"] = minItemId
            };
            await SendAsync(HttpMethod.Post, null, $"Zones({zoneId})/EncryptedFilesStatus", body).ConfigureAwait(false);
        }

        private static JToken Values(string json)
        {
            var token = JToken.Parse(json);
            // An object that has a "value" member yields that member; any other object or array is
            // returned as parsed.
            return token is JObject obj && obj["value"] != null ? obj["value"] : token;
        }

        /// <summary>
        /// Sends a zone-signed request to the API of the subdomain (a host name), or to the configured
        /// platform URL when none is given; throws when the API answers with an error.
        /// </summary>
        private static async Task<string> SendAsync(HttpMethod method, string subdomain, string pathAndQuery, JObject body)
        {
            var options = V6Config.Get<StorageCenterOptions>();
            var baseUrl = string.IsNullOrEmpty(subdomain) ? options.MeldaRixUrl : "https://" + subdomain + "/";
            var uri = new Uri(baseUrl.TrimEnd('/') + "/sf/v3/" + pathAndQuery);
            var zoneId = options.ZoneId;
            // A signer is built for each request from the configured zone id and its secret; the
            // complete URI, query included, is passed to Sign, and the request goes to the URI
            // that Sign returns.
            var signer = new UrlSigner(new ZoneSecretFinder(new ZoneSecretRepository(zoneId, OnPremise.GetZoneSecret())), new Clock());
            var request = new HttpRequestMessage(method, signer.Sign(uri, applicationControlPlaneId: zoneId));
            if (body != null)
            {
                // The body is sent as compact UTF-8 JSON; calls that pass null, such as the GETs,
                // send no content.
                request.Content = new StringContent(body.ToString(Formatting.None), Encoding.UTF8, "application/json");
            }
            // The text is read before the status check so that an error message can include the
            // server's answer; the response is disposed afterwards.
            using (var response = await Client.SendAsync(request).ConfigureAwait(false))
            {
                var text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                if (!response.IsSuccessStatusCode)
                {
                    // For example, a 403 on ExpiredSecrets throws "GET
                    // /sf/v3/Zones(z)/ExpiredSecrets failed: 403 <body>"; AbsolutePath leaves out
                    // the query, so the signature never appears in the message.
                    throw new HttpRequestException($"{method} {uri.AbsolutePath} failed: {(int)response.StatusCode} {text}");
                }
                return text;
            }
        }
    }
}
