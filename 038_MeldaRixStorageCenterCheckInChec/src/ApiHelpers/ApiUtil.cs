/*
 * Sends signed HTTP calls to CICO endpoints, either on a given host (heartbeat, endpoint refresh)
 * or on the machine whose Ip a CicoItem records (release lock, cleanup). Each public Make...Async
 * method builds an http Uri from a CifsEndpoints path and passes it to ApiGetAsync or
 * ApiPostAsync, turning any exception caught in its try into a logged false. Both private helpers
 * first pass the Uri through AddTimestampAndSign, which appends a UTC tick timestamp and a hash
 * keyed with the zone secret. A call succeeds only on HTTP 200 OK, and the class holds no per-call
 * state.
 */
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using MeldaRix.StorageCenter.CheckInCheckOutService.CicoCache;
using MeldaRix.StorageCenter.CheckInCheckOutService.Common;
using MeldaRix.StorageCenter.CheckInCheckOutService.Constants;
using MeldaRix.StorageCenter.CheckInCheckOutService.Models;
using MeldaRix.Libraries.StorageCenter;
using MeldaRix.Libraries.Common;
using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using System.Web;

namespace MeldaRix.StorageCenter.CheckInCheckOutService.ApiHelpers
{
    /// <summary>
    /// Implements IApiUtil; AddTimestampAndSign is public here but is not part of the interface.
    /// </summary>
    public class ApiUtil : IApiUtil
    {
        /// <summary>
        /// A new HttpClient is taken from the factory on every request; no client is kept in a
        /// field.
        /// </summary>
        private readonly IHttpClientFactory _httpClientFactory;
        /// <summary>
        /// Supplies the zone secret that AddTimestampAndSign uses as the hashing key.
        /// </summary>
        private readonly IOnPremiseWrapper _onPremise;
        private readonly IEncryption _encryption;
        private readonly ILogger<ApiUtil> _logger;

        /// <summary>
        /// Every dependency is required; a null one throws ArgumentNullException at construction.
        /// </summary>
        public ApiUtil(
            IHttpClientFactory httpClientFactory,
            IOnPremiseWrapper onPremise,
            IEncryption encryption,
            ILogger<ApiUtil> logger)
        {
            _httpClientFactory = httpClientFactory ?? throw new ArgumentNullException(nameof(httpClientFactory));
            _onPremise = onPremise ?? throw new ArgumentNullException(nameof(onPremise));
            _encryption = encryption ?? throw new ArgumentNullException(nameof(encryption));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            
            _logger.LogInformation("Created instance of ApiUtil");
        }
        
        /// <summary>
        /// Makes request to CICO GetHeartbeat api
        /// </summary>
        /// <returns>True when the call was successful</returns>
        public async Task<bool> MakeHeartbeatRequestAsync(string host = "localhost")
        {
            _logger.LogDebug("MakeHeartbeatRequestAsync Enter.");

            var requestUri = new Uri($@"http://{host}/{CifsEndpoints.CIFS_HEARTBEAT}");
            try
            {
            // Yields false for any status other than 200; exceptions from signing or sending fall
            // into the catch below.
            return await ApiGetAsync(requestUri);
            }
            catch (Exception exc)
            {
            _logger.LogError(exc, $"{nameof(MakeHeartbeatRequestAsync)} Failed to get Hertbeat from '{requestUri}'.");
            // A failed connection and a non-200 reply look the same to the caller: both give
            // false.
            return false;
        }
        }
        /// <summary>
        /// Apis to refresh cico end point: where cached endpoint of CicoInfo has become outdated
        /// This usually happens when CICO service is recycled, because it will pick up a new port when it restarts.
        /// </summary>
        /// <returns></returns>
        public async Task<bool> MakeCicoEndpointRefreshRequestAsync(string host = "localhost")
        {
            _logger.LogDebug("MakeCicoEndpointRefreshRequestAsync Enter");

            // Same pattern as the heartbeat call, against the RefreshCICOEndpoint path.
            var requestUri = new Uri($@"http://{host}/{CifsEndpoints.CIFS_CICOENDPOINT_REFRESH}");
            try
            {
                return await ApiGetAsync(requestUri);
            }
            catch (Exception exc)
            {
                _logger.LogError(exc, $"{nameof(MakeCicoEndpointRefreshRequestAsync)}: Failed to refresh cicoEndpoint on '{requestUri}'.");
                return false;
            }
        }

        /// <summary>
        /// Call on the owner machine to tell releaseFileLock occured
        /// </summary>
        /// <param name="cicoItem"></param>
        /// <returns></returns>
        public async Task<bool> MakeReleaseLockRequestAsync(CicoItem cicoItem)
        {
            _logger.LogDebug($"{nameof(MakeReleaseLockRequestAsync)} Enter with CicoItem:[FilePath:{cicoItem.GetFullPath}, Owner:{cicoItem.LockOwner}]");
            // The request goes to the lock owner's machine, addressed by the item's Ip rather than
            // a caller-given host.
            var requestUri = new Uri($"http://{cicoItem.Ip}/{CifsEndpoints.CIFS_RELEASE_FILELOCK}");

            try
            {
                // The body carries the full path and the lock owner; ApiPostAsync sends it as
                // JSON.
                var requestedFile = new RequestedFile
                {
                    FilePath = cicoItem.GetFullPath,
                    Owner = cicoItem.LockOwner
                };

                return await ApiPostAsync(requestUri, requestedFile);
            }
            catch (Exception exc)
            {
                _logger.LogError(exc, $"{nameof(MakeReleaseLockRequestAsync)}: Failed to release lock on machine: {requestUri}.");
                return false;
            }
        }

        /// <summary>
        /// Clean up owner stale locks / orphaned locks
        /// </summary>
        /// <param name="cicoItem"></param>
        /// <returns></returns>
        public async Task<bool> MakeCleanUpRequestAsync(CicoItem cicoItem)
        {
            _logger.LogDebug($"{nameof(MakeCleanUpRequestAsync)} Enter with CicoItem:[FilePath:{cicoItem.FilePath}]");

            try
            {
                // Here the Uri is built inside the try, so an Ip that cannot form a Uri is logged
                // and returns false.
                var requestUri = new Uri($"http://{cicoItem.Ip}/{CifsEndpoints.CIFS_CLEANUP_REQUEST}");
                // Only FilePath is sent, not the full path used by the release call, and Owner is
                // left unset.
                var requestedFile = new RequestedFile
                {
                    FilePath = cicoItem.FilePath
                };

                return await ApiPostAsync(requestUri, requestedFile);
            }
            catch (Exception exp)
            {
                _logger.LogWarning(exp, $"{nameof(MakeCleanUpRequestAsync)}: Failed to perform enumeration on machine: '{cicoItem.Ip}/{CifsEndpoints.CIFS_CLEANUP_REQUEST}' for FilePath [{cicoItem.FilePath}].");
                return false;
            }
        }

        /// <summary>
        /// Perform Api Get
        /// </summary>
        /// <param name="requestUri"></param>
        /// <returns></returns>
        private async Task<bool> ApiGetAsync(Uri requestUri)
        {
            _logger.LogDebug($"{nameof(ApiGetAsync)} Enter with Uri: {requestUri.AbsoluteUri}");

            var httpClient = _httpClientFactory.CreateClient();

            // Signing happens per call, so each request gets its own timestamp and hash.
            var signedUri = AddTimestampAndSign(requestUri);
            
            var result = await httpClient.GetAsync(signedUri);
            // Only 200 counts as success; a 204 or any other 2xx status also returns false.
            if (result.StatusCode != HttpStatusCode.OK)
            {
                var content = await result.Content.ReadAsStringAsync();
                // The logged Uri is the unsigned one, so this warning does not contain the hash.
                _logger.LogWarning($"Call to {requestUri.AbsoluteUri} returned {result.StatusCode}, Response Message: {content}");
                
                return false;
            }
            
            return true;
        }

        /// <summary>
        /// Perform Api Post.  
        /// </summary>
        /// <param name="requestUri"></param>
        /// <param name="requestedFile"></param>
        /// <returns></returns>
        private async Task<bool> ApiPostAsync(Uri requestUri, RequestedFile requestedFile)
        {
            _logger.LogDebug($"{nameof(ApiPostAsync)} Enter with Uri{requestUri.AbsolutePath}, requestedFile[filePath:{requestedFile.FilePath}, Owner:{requestedFile.Owner}]");

            var httpClient = _httpClientFactory.CreateClient();

            var signedUri = AddTimestampAndSign(requestUri);

            // Formatting.None keeps the JSON on one line; the Content-Type is set by hand because
            // ByteArrayContent carries none.
            var jsonData = SafeJsonConverter.Serialize(requestedFile, Formatting.None);
            var content = new ByteArrayContent(Encoding.UTF8.GetBytes(jsonData));
            content.Headers.ContentType = new MediaTypeHeaderValue("application/json");

            var result = await httpClient.PostAsync(signedUri, content);
            if (result.StatusCode != HttpStatusCode.OK)
            {
                var stringResult = await result.Content.ReadAsStringAsync();
                _logger.LogWarning($"Call to {requestUri.AbsoluteUri} returned {result.StatusCode}, Response Message: {stringResult}");

                return false;
            }
            
            return true;
        }

        /// <summary>
        /// Append timestamp and sign with (szcsecret + RequestPathandQuery(absolutePath + URIQuery)) and add as another Query (The whole thing into URLEncoded form)
        /// </summary>
        /// <param name="requestUri"></param>
        /// <returns></returns>
        public Uri AddTimestampAndSign(Uri requestUri)
        {
            if (requestUri == null)
            {
                // A null Uri raises ArgumentException, not ArgumentNullException.
                throw new ArgumentException("RequestUri passed is null");
            }

            _logger.LogDebug($"{nameof(AddTimestampAndSign)} Enter - Request Uri: {requestUri.AbsoluteUri}");

            // The endpoints built in this class have no query, so the first branch below is the
            // usual path.
            var query = requestUri.Query;

            if (string.IsNullOrEmpty(query))
            {
                // Ticks count 100-nanosecond units since 0001-01-01 UTC, so the value differs on
                // every call.
                query = $@"timestamp={DateTime.UtcNow.Ticks}";
            }
            else
            {
                query = $@"{query}&timestamp={DateTime.UtcNow.Ticks}";
            }

            var requestPathAndQuery = $"{requestUri.AbsolutePath}?{query}";

            // The host is not part of the hashed text; only the path and query are covered.
            var hash = _encryption.GenerateHash(requestPathAndQuery, _onPremise.GetZoneSecret());

            // Only the http scheme and requestUri.Host are carried over, followed by the signed
            // path and query, with h appended last and URL-encoded so the hash survives as a query
            // value.
            var uriWithTimestampAndHash = $@"http://{requestUri.Host}{requestPathAndQuery}&h={HttpUtility.UrlEncode(hash)}";

            _logger.LogDebug($"{nameof(AddTimestampAndSign)} Exit - Singed Uri: {uriWithTimestampAndHash}");
         
            return new Uri(uriWithTimestampAndHash);
        }
    }
}
