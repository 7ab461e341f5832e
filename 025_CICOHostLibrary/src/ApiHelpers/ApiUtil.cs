/*
 * Sends signed HTTP calls from this host to CICO endpoints. Heartbeat and endpoint refresh go to a
 * given host, localhost by default. Lock release and cleanup go to the machine whose IP a CicoItem
 * records. Each public method builds an endpoint URI, hands it to ApiGetAsync or ApiPostAsync, and
 * turns any exception into false. Both helpers first pass the URI through AddTimestampAndSign,
 * which appends a UTC tick timestamp and a hash keyed by the zone secret, then send it through the
 * injected IHttpClient and count only status 200 as success. HttpClientService is the default
 * IHttpClient and wraps one HttpClient per instance.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using log4net;
using Newtonsoft.Json;
using CICOHostLibrary.CicoCache;
using CICOHostLibrary.Common;
using CICOHostLibrary.Model;
using MeldaRix.Libraries.Common;


namespace CICOHostLibrary.ApiHelpers
{
    public class ApiUtil : IApiUtil
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(ApiUtil));
        /// <summary>
        /// All GET and POST calls go through this, so any IHttpClient implementation can be
        /// substituted without touching how URIs are built or signed.
        /// </summary>
        private readonly IHttpClient httpClient;
        private readonly ISzcConfiguration szcConfiguration;

        public ApiUtil(IHttpClient _httpClient, ISzcConfiguration _szcConfiguration = null)
        {
            httpClient = _httpClient;
            // With no configuration passed, the shared SzcConfiguration instance supplies the zone
            // secret, which is read again on every signing call.
            szcConfiguration = _szcConfiguration ?? SzcConfiguration.GetInstance();
            log.Info($"Created instance of ApiUtil");
        }

        public async Task<bool> MakeHeartbeatRequestAsync(string host = "localhost")
        {
            log.Debug("MakeHeartbeatRequestAsync Enter.");
            try
            {
                //http must always be supported
                //make http call to self to facilitate connectionmnagement among  CONFIG(apigateway), db, vt and other services internally. Thus we will not be blocked when check sslstatus happen and we block connections for 30 minutes
                //we do not want CICO services to bypass apigateway as it needs to follow same consistent API calls for each interservice communication
                //As API call is within same machine so it will be governed by CICO window service particularly HeartBeat/background service of CICO
                var requestUri = new Uri($"http://{host}/{CifsEndpoints.CIFS_HEARTBEAT}");
                // Failures inside signing or sending surface as exceptions and are caught below; a
                // non-200 reply comes back as false without an exception.
                return await ApiGetAsync(requestUri);
            }
            catch (Exception exc)
            {
                log.Error($"MakeHeartbeatRequestAsync Failed to get Hertbeat from https://localhost/{CifsEndpoints.CIFS_HEARTBEAT}. Exception: {exc}");
                return false;
            }
        }

        public async Task<bool> MakeCicoEndpointRefreshRequestAsync(string host = "localhost")
        {
            log.Debug("MakeCicoEndpointRefreshRequestAsync Enter");
            try
            {
                // Same signed GET path as the heartbeat; only the endpoint differs.
                var requestUri = new Uri($"http://{host}/{CifsEndpoints.CIFS_CICOENDPOINT_REFRESH}");
                return await ApiGetAsync(requestUri);
            }
            catch (Exception exc)
            {
                log.Error($"MakeCicoEndpointRefreshRequestAsync: Failed to refresh cicoEndpoint on  https://{host}/{CifsEndpoints.CIFS_CICOENDPOINT_REFRESH}. Exception: {exc}");
                return false;
            }
        }

        public async Task<bool> MakeReleaseLockRequestAsync(CicoItem cicoItem)
        {
            log.Debug($"MakeReleaseLockRequestAsync Enter with CicoItem:[FilePath:{cicoItem.GetFullPath}, Owner:{cicoItem.LockOwner}]");
            try
            {
                // The release goes to the machine recorded in the item as holding the lock, not to
                // this host.
                var requestUri = new Uri($"http://{cicoItem.Ip}/{CifsEndpoints.CIFS_RELEASE_FILELOCK}");

                // The body carries both the full file path and the lock owner.
                var requestedFile = new RequestedFile
                {
                    FilePath = cicoItem.GetFullPath,
                    Owner = cicoItem.LockOwner
                };

                return await ApiPostAsync(requestUri, requestedFile);
            }
            catch (Exception exc)
            {
                log.Error($"MakeReleaseLockRequestAsync: Failed to release lock on machine:{cicoItem.Ip}/{CifsEndpoints.CIFS_RELEASE_FILELOCK}. Exception: {exc}");
                return false;
            }
        }

        public async Task<bool> MakeCleanUpRequestAsync(CicoItem cicoItem)
        {
            log.Debug($"MakeCleanUpRequestAsync Enter with CicoItem:[FilePath:{cicoItem.FilePath}]");
            try
            {
                // Only the folder path is set in the body; Owner is left unset.
                var requestUri = new Uri($"http://{cicoItem.Ip}/{CifsEndpoints.CIFS_CLEANUP_REQUEST}");
                var requestedFile = new RequestedFile
                {
                    FilePath = cicoItem.FilePath
                };

                return await ApiPostAsync(requestUri, requestedFile);
            }
            catch (Exception exc)
            {
                log.Warn(
                    $"MakeCleanUpRequestAsync: Failed to perform enumeration on machine: " +
                    $"{cicoItem.Ip}/{CifsEndpoints.CIFS_CLEANUP_REQUEST} for FilePath [{cicoItem.FilePath}]. Exception: {exc}");
                return false;
            }
        }

        /// <summary>
        /// Returns true only for exactly 200 OK. Any other status, including other 2xx codes, is
        /// logged with its response body and yields false. Exceptions from signing or from the
        /// client are not caught here and reach the public caller's catch.
        /// </summary>
        private async Task<bool> ApiGetAsync(Uri requestUri)
        {
            log.Debug($"ApiGetAsync Enter with Uri: {requestUri.AbsoluteUri}");
            //httpclient deals with escaping, do not escape here, as it fails to parse to URI
            var signedUri = AddTimestampAndSign(requestUri);

            var response = await httpClient.GetAsync(signedUri);

            if (response.StatusCode != System.Net.HttpStatusCode.OK)
            {
                // The response body is read only on failure, and only for the log.
                var stringResult = await response.Content.ReadAsStringAsync();
                log.Warn($"Call to {requestUri.AbsoluteUri} returned {response.StatusCode}, Response Message: {stringResult}");
                return false;
            }
            return true;
        }

        private async Task<bool> ApiPostAsync(Uri requestUri, RequestedFile requestedFile)
        {
            log.Debug($"ApiPostAsync Enter with Uri{requestUri.AbsolutePath}, requestedFile[filePath:{requestedFile.FilePath}, Owner:{requestedFile.Owner}]");
            // The signature covers only the path and query, not the JSON body posted below.
            var signedUri = AddTimestampAndSign(requestUri);

            var json = SafeJsonConverter.Serialize(requestedFile, Formatting.None);

            // The body is sent as UTF-8 bytes with an explicit application/json content type.
            var content = new ByteArrayContent(Encoding.UTF8.GetBytes(json));
            content.Headers.ContentType = new MediaTypeHeaderValue("application/json");

            var response = await httpClient.PostAsync(signedUri, content);


            if (response.StatusCode != System.Net.HttpStatusCode.OK)
            {
                var stringResult = await response.Content.ReadAsStringAsync();
                log.Warn($"Call to {requestUri.AbsoluteUri} returned {response.StatusCode}, Response Message: {stringResult}");
                return false;
            }
            return true;
        }

        public Uri AddTimestampAndSign(Uri requestUri)
        {
            if (requestUri == null)
            {
                // A null URI raises ArgumentException rather than failing later on a null
                // reference.
                throw new ArgumentException("RequestUri passed is null");
            }
            log.Debug($"Enter - Request Uri: {requestUri.AbsoluteUri}");
            var query = requestUri.Query;
            if (string.IsNullOrEmpty(query))
            {
                query = $"timestamp={DateTime.UtcNow.Ticks}";
            }
            else
            {
                query = $"{query}&timestamp={DateTime.UtcNow.Ticks}";
            }
            var absolutepath = requestUri.AbsolutePath + "?" + query;
            // The same absolutepath string that is hashed is placed into the final URI, so the
            // signed text and the sent path and query are built from one value.
            var hashString = new Encryption().GenerateHash(absolutepath, szcConfiguration.GetZoneSecret());
            // The URI is rebuilt from Host alone, so the scheme is always http and an explicit
            // port in the input is not carried over. The hash is URL-encoded so it fits as a query
            // value.
            var signedUri = "http://" + requestUri.Host + absolutepath + "&h=" + System.Web.HttpUtility.UrlEncode(hashString);
            log.Debug($"Exit - Singed Uri: {signedUri}");
            return new Uri(signedUri);
        }
    }

    /// <summary>
    /// Relative endpoint paths appended after the host when request URIs are built.
    /// </summary>
    public class CifsEndpoints
    {
        public const string CIFS_RELEASE_FILELOCK = "cifs/v3/CICO/ReleaseFileLock";
        public const string CIFS_HEARTBEAT = "cifs/v3/CICO/GetHeartBeat";
        public const string CIFS_CLEANUP_REQUEST = "cifs/v3/CICO/CleanUpRequest";
        public const string CIFS_CICOENDPOINT_REFRESH = "cifs/v3/CICO/RefreshCICOEndpoint";
    }

    public class HttpClientService : IHttpClient
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(HttpClientService));
        /// <summary>
        /// One HttpClient is created per HttpClientService and reused for all of its calls.
        /// </summary>
        private readonly HttpClient httpClient = new HttpClient();

        public Task<HttpResponseMessage> GetAsync(Uri requestUri)
        {
            return httpClient.GetAsync(requestUri);
        }

        public Task<HttpResponseMessage> PostAsync(Uri requestUri, HttpContent content)
        {
            return httpClient.PostAsync(requestUri, content);
        }
    }
}
