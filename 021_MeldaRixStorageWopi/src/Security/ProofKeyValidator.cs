/*
 * Checks that a request comes from Office Online by verifying its WOPI proof headers. Validate
 * reads the X-WOPI-TimeStamp header, checks that it lies in a window around the current UTC time,
 * and fetches the proof keys through the discovery service. ValidateRequest then rebuilds the
 * signed byte sequence from the access token, URL and timestamp and asks the signature verifier to
 * check it. Each failed check is logged with the action state's identifiers and reported as false;
 * exceptions from key retrieval and signature verification are caught and give the same result.
 */
namespace MeldaRix.Storage.Wopi.Security {
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Net.Http;
    using System.Text;
    using MeldaRix.Storage.Wopi.Configuration;
    using MeldaRix.Storage.Wopi.Context;
    using MeldaRix.Storage.Wopi.Extensions;
    using MeldaRix.Storage.Wopi.Operations;
    using MeldaRix.Storage.Wopi.Server.BusinessLogic.Operations;

    public class ProofKeyValidator : IProofKeyValidator {
        private readonly IWopiDiscoveryService _wopiDiscoveryService;
        private readonly IOfficeOnlineSignatureVerifier _signatureVerifier;
        private readonly IClock _clock;
        private readonly IWopiConfig _wopiConfig;
        private readonly IWopiLogger<ProofKeyValidator> _logger;

        /// <summary>
        /// Every dependency is required; a null argument throws ArgumentNullException at
        /// construction.
        /// </summary>
        public ProofKeyValidator(IWopiDiscoveryService wopiDiscoveryService, IOfficeOnlineSignatureVerifier signatureVerifier, IClock clock, IWopiConfig wopiConfig , IWopiLogger<ProofKeyValidator> logger) {
            _wopiDiscoveryService = wopiDiscoveryService ?? throw new ArgumentNullException(nameof(wopiDiscoveryService));
            _signatureVerifier = signatureVerifier ?? throw new ArgumentNullException(nameof(signatureVerifier));
            _clock = clock ?? throw new ArgumentNullException(nameof(clock));
            _wopiConfig = wopiConfig ?? throw new ArgumentNullException(nameof(wopiConfig));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        public bool Validate(HttpRequestMessage request, WopiActionState actionState) {
            // A missing header becomes an empty string, which fails the parse below and is logged
            // as not a number.
            string stringTimeStamp = request
                .Headers
                .TryGetValues("X-WOPI-TimeStamp", out var timestampValue)
                ? timestampValue.FirstOrDefault()
                : string.Empty;

            // The header value is read as DateTime ticks; a number outside DateTime's tick range,
            // such as a negative one, passes this parse but makes the DateTime constructor in
            // ValidateTimeStamp throw ArgumentOutOfRangeException.
            if (!long.TryParse(stringTimeStamp, out var timestampInTicks)) {
                _logger.LogError(
                    actionState.ToSlimLogState(new Dictionary<string, object> {
                                                                                   {"RequestTimeStamp", stringTimeStamp}
                                                                               }),
                    "ProofKeyValidation failed. Time-stamp is not a number");
                return false;
            }
            
            // ValidateTimeStamp only allows requests that are no greater than a certain period of time.
            if (!ValidateTimeStamp(actionState, timestampInTicks)) return false;

            // Keys start as null, so a failed retrieval, which is only logged, leads to the
            // empty-key rejection below.
            string currentProofKey = null, oldProofKey = null;
            try {
                (currentProofKey, oldProofKey) = _wopiDiscoveryService.GetProofKeys();
            }
            catch (Exception ex) {
                _logger.LogError(ex, actionState.ToSlimLogState(), "ProofKeyValidation failed. Unable to retrieve proof keys");
            }

            //If both proof keys are empty log and return invalid
            if (string.IsNullOrEmpty(currentProofKey) && string.IsNullOrEmpty(oldProofKey)) {
                _logger.LogError(
                    actionState.ToSlimLogState(new Dictionary<string, object> {
                                                                                   {"ProofKeyLength", currentProofKey?.Length},
                                                                                   {"OldProofKeyLength", oldProofKey?.Length},
                                                                               }),
                    "ProofKeyValidation failed. Proof keys are null or empty");
                return false;
            }
            // One empty key is allowed; the null or empty key is still passed to the verifier, and
            // any exception it throws is caught as a failed check.
            return ValidateRequest(request, actionState, timestampInTicks, currentProofKey, oldProofKey);
        }
        
        private bool ValidateTimeStamp(WopiActionState actionState, long requestTimeStamp) {
            // The tick count is taken as given and compared against UTC now; DateTime.Compare
            // looks only at ticks, so the request value's unspecified kind does not change the
            // result.
            DateTime timeOfRequest = new DateTime(requestTimeStamp);

            DateTime currentTimeInUTC = _clock.GetCurrentTime().ToUniversalTime();

            DateTime maxAllowedExpireTime = currentTimeInUTC.AddMinutes(_wopiConfig.OfficeOnlineRequestExpiryTimeInMins) ;  
            // The window is asymmetric: with OfficeOnlineRequestExpiryTimeInMins of 20 and now at
            // 12:00, timestamps from 11:20 to 12:20 inclusive pass, because the lower bound
            // reaches 20 minutes further back than the upper bound reaches forward.
            DateTime minAllowedExpireTime = currentTimeInUTC.AddMinutes((-1* (_wopiConfig.OfficeOnlineRequestExpiryTimeInMins + 20))) ;  
            var isValid = DateTime.Compare(minAllowedExpireTime, timeOfRequest) <= 0 && (DateTime.Compare(maxAllowedExpireTime, timeOfRequest) >= 0);

            if(!isValid)
                _logger.LogError(
                    actionState?.ToSlimLogState(new Dictionary<string, object> {
                                                                                     { "RequestTimeStamp", requestTimeStamp },
                                                                                     {"TimeOfRequest", timeOfRequest},
                                                                                     {"MinAllowedTime", minAllowedExpireTime},
                                                                                     {"MaxAllowedTime", maxAllowedExpireTime}}) ?? new Dictionary<string, object>(),
                    "ProofKeyValidation failed. Invalid TimeStamp");
            return isValid;
        }

        private bool ValidateRequest(HttpRequestMessage request, WopiActionState actionState, long timeStamp, string proofKey, string oldProofKey) {
            string proof = request.Headers.TryGetValues("X-WOPI-Proof", out var proofValue) ? proofValue.FirstOrDefault() : string.Empty;
            string proofOld = request.Headers.TryGetValues("X-WOPI-ProofOld", out var proofOldValue) ? proofOldValue.FirstOrDefault() : string.Empty;
            string url = request.RequestUri.AbsoluteUri.Replace("http://", "https://");
            // actionState and its AccessToken must be non-null; Encoding.GetBytes throws
            // ArgumentNullException on a null string.
            byte[] accessToken = Encoding.UTF8.GetBytes(actionState.AccessToken);
            // The URL is uppercased with the invariant culture before encoding, so case
            // differences in the request URL do not change the signed bytes.
            byte[] uri = Encoding.UTF8.GetBytes(url.ToUpperInvariant());
            byte[] expectedStamp = EncodeNumber(timeStamp);

            // Build the expected proof
            var buffer = new List<byte>(4 + accessToken.Length + 4 + uri.Length + 4 + expectedStamp.Length);

            // The layout is three length-prefixed blocks, each a 4-byte big-endian length followed
            // by the bytes, for the token, the uppercased URL and the timestamp. A token "abc"
            // starts the buffer with 00 00 00 03 61 62 63, and the timestamp block is always 00 00
            // 00 08 followed by its 8 bytes.
            buffer.AddRange(EncodeNumber(accessToken.Length));
            buffer.AddRange(accessToken);

            buffer.AddRange(EncodeNumber(uri.Length));
            buffer.AddRange(uri);

            buffer.AddRange(EncodeNumber(expectedStamp.Length));
            buffer.AddRange(expectedStamp);

            var expectedProof = buffer.ToArray();

            // Attempt to verify the proof
            bool verified = false;
            try {
                // Three pairings are tried in order until one succeeds: current proof with current
                // key, old proof with current key, current proof with old key. If any attempt
                // throws, the later ones are skipped and the result stays false.
                verified = _signatureVerifier.Verify(expectedProof, proof, proofKey) ||
                           _signatureVerifier.Verify(expectedProof, proofOld, proofKey) ||
                           _signatureVerifier.Verify(expectedProof, proof, oldProofKey);
            }
            catch (Exception ex) {
                _logger.LogError(ex, actionState.ToSlimLogState(),"Exception is thrown while verifying OOS request signature");
            }

            if (!verified) {
                _logger.LogError(actionState.ToSlimLogState(
                                     new Dictionary<string, object> {
                                                                        {"Proof", proof}, 
                                                                        {"ProofOld", proofOld}, 
                                                                        {"ProofKeyLength", proofKey?.Length}, 
                                                                        {"OldProofKeyLength", oldProofKey?.Length}, 
                                                                        {"TimeStamp", timeStamp}, 
                                                                        {"RequestUrl", request.RequestUri.AbsoluteUri.RemoveQueryString("access_token")},
                                                                        {"RequestUrlHasUnicodeChars", request.RequestUri.OriginalString?.Contains(@"\u")},
                                                                        {"RequestUrlHasPercentEncodedChars", request.RequestUri.OriginalString?.Contains(@"%")},
                                                                        {"UrlHasUnicodeChars", url?.Contains(@"\u")},
                                                                        {"UrlHasPercentEncodedChars", url?.Contains(@"%")},
                                                                        {"AbsoluteAndOriginalUrlsSame", request.RequestUri.OriginalString?.Equals(request.RequestUri.AbsoluteUri)} // this tells us if absolute uri has any modifications measn encodes it
                                                                    }),
                                 "ProofKeyValidation failed. Signature is not valid");
            }

            return verified;
        }

        /// <summary>
        /// BitConverter uses the host's byte order; reversing it gives big-endian on a
        /// little-endian host, so 3 becomes 00 00 00 03.
        /// </summary>
        private static byte[] EncodeNumber(int value) {
            return Enumerable.Reverse(BitConverter.GetBytes(value)).ToArray();
        }

        /// <summary>
        /// Same for the 64-bit timestamp, producing 8 bytes.
        /// </summary>
        private static byte[] EncodeNumber(long value) {
            return Enumerable.Reverse(BitConverter.GetBytes(value)).ToArray();
        }
    }

}
