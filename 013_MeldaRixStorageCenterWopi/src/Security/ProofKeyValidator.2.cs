using System.Security.Cryptography;

using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.Extensions.Logging;

using MeldaRix.Storage.Wopi.Server.BusinessLogic.Operations;
using MeldaRix.StorageCenter.Wopi.Configuration;
using MeldaRix.StorageCenter.Wopi.Context;
using MeldaRix.StorageCenter.Wopi.Extensions;
using MeldaRix.StorageCenter.Wopi.Operations;

namespace MeldaRix.StorageCenter.Wopi.Security
{
    /// <summary>
    /// Implementation of proof based keys for access
    /// </summary>
    public class ProofKeyValidator(
        IWopiDiscoveryService wopiDiscoveryService,
        IOfficeOnlineSignatureVerifier signatureVerifier,
        IClock clock,
        IWopiConfig wopiConfig,
        ILogger<ProofKeyValidator> logger) : IProofKeyValidator
    {
        private readonly IWopiDiscoveryService _wopiDiscoveryService = wopiDiscoveryService ?? throw new ArgumentNullException(nameof(wopiDiscoveryService));
        private readonly IOfficeOnlineSignatureVerifier _signatureVerifier = signatureVerifier ?? throw new ArgumentNullException(nameof(signatureVerifier));
        private readonly IClock _clock = clock ?? throw new ArgumentNullException(nameof(clock));
        private readonly IWopiConfig _wopiConfig = wopiConfig ?? throw new ArgumentNullException(nameof(wopiConfig));
        private readonly ILogger<ProofKeyValidator> _logger = logger ?? throw new ArgumentNullException(nameof(logger));

        /// <summary>
        /// Validate the requester using the Proof Key variables
        /// </summary>
        /// <param name="request">Request object containing proof keys in headers</param>
        public bool Validate(HttpRequest request, WopiActionState actionState)
        {
            // A missing header becomes an empty string, which fails the parse below and is
            // rejected as not a number.
            var proofKeyTimeStamp = request.Headers["X-WOPI-TimeStamp"].FirstOrDefault() ?? string.Empty;
            if(!long.TryParse(proofKeyTimeStamp, out var requestTimeStamp)){
                _logger.LogError(actionState.ToSlimLogState(new Dictionary<string, object> { { "RequestTimeStamp", proofKeyTimeStamp } }),
                    "ProofKeyValidation failed. Time-stamp is not a number");
                return false;
            }

            // The time window is checked before the proof keys are fetched, so stale or future
            // requests never reach discovery.
            if (!ValidateTimeStamp(actionState, requestTimeStamp))
            {
                return false;
            }

            string? proofKey = null;
            string? oldProofKey = null;
            // A failure to read the discovery page is logged and then treated like absent keys, so
            // the request is rejected instead of throwing.
            try
            {   
                (proofKey, oldProofKey) = _wopiDiscoveryService.GetProofKeys();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, actionState.ToSlimLogState(), "ProofKeyValidation failed. Unable to retrieve proof keys");
            }

            // Validation goes on if either key is present; an empty current or old key then simply
            // fails its own verify calls.
            if (string.IsNullOrEmpty(proofKey) && string.IsNullOrEmpty(oldProofKey))
            {
                _logger.LogError(actionState.ToSlimLogState(new Dictionary<string, object?> 
                    {
                        { "ProofKeyLength", proofKey?.Length },
                        { "OldProofKeyLength", oldProofKey?.Length },
                    }),
                    "ProofKeyValidation failed. Proof keys are null or empty");
                return false;
            }

            return ValidateRequest(request, actionState, requestTimeStamp, proofKey!, oldProofKey!);
        }

        /// <summary>
        /// Validate time stamp against the time of request
        /// </summary>
        /// <param name="requestTimeStamp"></param>
        private bool ValidateTimeStamp(WopiActionState actionState, long requestTimeStamp)
        {
            // The header holds .NET ticks, so one tick is 100 ns and 600,000,000 ticks make one
            // minute.
            var timeOfRequest = new DateTime(requestTimeStamp); // Converting the Office Online time stamp in long to DateTime.(Office Online returns .net ticks as its time stamp).
            var now = _clock.GetCurrentTime().ToUniversalTime(); // Getting Current time in Universal Time
            // The window runs from (expiry + 20) minutes before now to expiry minutes after now.
            // With an expiry of 20, that is 40 minutes back and 20 minutes ahead.
            var maxAllowedTimeStamp = now.AddMinutes(_wopiConfig.OfficeOnlineRequestExpiryTimeInMins); // Adding the configured expiry time to Current time in Universal Time to get the upper bound range. 
            var minAllowedTimeStamp = now.AddMinutes(-1 * (_wopiConfig.OfficeOnlineRequestExpiryTimeInMins + 20)); // Subtracting 20 mins + the configured expiry time from Current to get Lower bound range. Reference: https://wopi.readthedocs.io/projects/wopirest/en/latest/scenarios/proofkeys.html#proof-keys
            // Both bounds are inclusive.
            bool isValid = DateTime.Compare(minAllowedTimeStamp, timeOfRequest) <= 0 && DateTime.Compare(maxAllowedTimeStamp, timeOfRequest) >= 0;
            if (!isValid)
            {
                _logger.LogError(actionState?.ToSlimLogState(new Dictionary<string, object>
                    {
                        { "RequestTimeStamp", requestTimeStamp },
                        { "TimeOfRequest", timeOfRequest },
                        { "MinAllowedTime", minAllowedTimeStamp },
                        { "MaxAllowedTime", maxAllowedTimeStamp }
                    }) ?? new Dictionary<string, object>(),
                    "ProofKeyValidation failed. Invalid TimeStamp");
            }

            return isValid;
        }

        /// <summary>
        /// Validate the request coming from Office Online and verify if it is signed by our Private Key
        /// </summary>
        /// <param name="request">Request Coming from Office Online</param>
        /// <param name="timeStamp">Time Stamp Corresponding to the above request</param>
        /// <param name="proofKey">proof key from the wopi-discovery page to authenticate the request</param>
        /// <returns>True if proof key is from Office Online. False otherwise</returns>
        private bool ValidateRequest(HttpRequest request, WopiActionState actionState, long timeStamp, string proofKey, string oldProofKey)
        {
            var oosSignatureProofHeaderValue = request.Headers["X-WOPI-Proof"].FirstOrDefault() ?? string.Empty;
            var oosSignatureProofOldHeaderValue = request.Headers["X-WOPI-ProofOld"].FirstOrDefault() ?? string.Empty;
            // The signed data uses the encoded URL. A decoded or display form would give different
            // bytes and fail verification.
            var initialAbsoluteUrl = request.GetEncodedUrl();
            // The URL is signed as HTTPS, so a request that reaches this server over plain HTTP
            // still produces matching bytes.
            var absoluteUrl = initialAbsoluteUrl.Replace("http://", "https://");
            var accessToken = System.Text.Encoding.UTF8.GetBytes(actionState.AccessToken);
            // The URL is upper-cased before signing, so the case of the incoming URL does not
            // affect the result.
            var absoluteUrlBytes = System.Text.Encoding.UTF8.GetBytes(absoluteUrl.ToUpperInvariant());
            var timeStampBytes = EncodeNumber(timeStamp);
            // Each field is written as a 4-byte big-endian length followed by its bytes. The
            // timestamp is always 8 bytes, so its length prefix is 00 00 00 08.
            var fullBuffer = new List<byte>(sizeof(int) + accessToken.Length + sizeof(int) + absoluteUrlBytes.Length + sizeof(int) + timeStampBytes.Length);
            fullBuffer.AddRange(EncodeNumber(accessToken.Length));
            fullBuffer.AddRange(accessToken);
            fullBuffer.AddRange(EncodeNumber(absoluteUrlBytes.Length));
            fullBuffer.AddRange(absoluteUrlBytes);
            fullBuffer.AddRange(EncodeNumber(timeStampBytes.Length));
            fullBuffer.AddRange(timeStampBytes);
            var data = fullBuffer.ToArray();
            var isValid = false;
            try
            {
                // If oosSignatureHeader verifies against either proofKey or oldProofKey -> returns true, else false
                // Note that even if both proofKey and oldProofKey retrieved nice, oosSignatureProofHeaderValue may be verified by proofKeyOld e.g.
                isValid = _signatureVerifier.Verify(data, oosSignatureProofHeaderValue, proofKey) ||
                    _signatureVerifier.Verify(data, oosSignatureProofOldHeaderValue, proofKey) ||
                    _signatureVerifier.Verify(data, oosSignatureProofHeaderValue, oldProofKey);
            }
            catch (Exception ex)
            {
                // Any exception from the verifier counts as an invalid signature rather than
                // escaping to the caller.
                _logger.LogError(ex, actionState.ToSlimLogState(), "Exception is thrown while verifying OOS request signature");
            }

            if (!isValid)
            {
                _logger.LogError(actionState.ToSlimLogState(new Dictionary<string, object?>
                    {
                        { "Proof", oosSignatureProofHeaderValue },
                        { "ProofOld", oosSignatureProofOldHeaderValue },
                        { "ProofKeyLength", proofKey?.Length },
                        { "OldProofKeyLength", oldProofKey?.Length },
                        { "TimeStamp", timeStamp },
                        { "RequestUrl", WebUtils.RemoveQueryString(initialAbsoluteUrl, "access_token") },
                        { "RequestUrlHasUnicodeChars", initialAbsoluteUrl.Contains(@"\u") }, // Sometimes there may be unicodes in URL, try to debug this test case
                        { "RequestUrlHasPercentEncodedChars", initialAbsoluteUrl.Contains("%") }, // Sometimes there may be percent encoded chars (utf chars encoded in %), try to debug this test case
                        { "UrlHasUnicodeChars", absoluteUrl?.Contains(@"\u") }, // Sometimes there may be unicodes in URL, try to debug this test case
                        { "UrlHasPercentEncodedChars", absoluteUrl?.Contains("%") }, // Sometimes there may be percent encoded chars (utf chars encoded in %), try to debug this test case
                        { "AbsoluteAndOriginalUrlsSame", request.GetEncodedUrl() == request.GetDisplayUrl() }
                    }),
                    "ProofKeyValidation failed. Signature is not valid");
            }

            return isValid;
        }

        /// <summary>
        /// Converts a number to the required endianess for WOPI
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        private static byte[] EncodeNumber(int value)
        {
            // BitConverter follows machine byte order, which on little-endian hosts is reversed
            // here to give big-endian. For example, 8 becomes 00 00 00 08.
            return BitConverter.GetBytes(value).Reverse().ToArray();
        }

        private static byte[] EncodeNumber(long value)
        {
            // The long version works the same way and always yields 8 bytes.
            return BitConverter.GetBytes(value).Reverse().ToArray();
        }
    }
}
