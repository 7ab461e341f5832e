/*
 * Turns an encrypted request into a `CicoRequestsPayload` by decrypting it with the caller's key,
 * deserializing the JSON and checking the payload timestamp. A timestamp outside the last 120
 * seconds of UTC time throws an `ApplicationException`. Exceptions from decryption or
 * deserialization are not caught here and reach the caller.
 */
using System;
using Microsoft.AspNetCore.Authentication.Negotiate;
using Microsoft.Extensions.Logging;
using MeldaRix.Libraries.Common;
using MeldaRix.Libraries.Security.Cryptography;
using MeldaRix.StorageCenter.CheckInCheckOutService.Models;

namespace MeldaRix.StorageCenter.CheckInCheckOutService.Services
{
    /// <summary>
    /// Implementation class for IRequestValidator.
    /// </summary>
    /// <seealso cref="IRequestValidator" />
    public class RequestValidator : IRequestValidator
    {
        /// <summary>
        /// Width of the accepted timestamp window, in seconds.
        /// </summary>
        private const int requestExpiryTime = 120;
        private readonly IEncryptionService _encryptionService;
        private readonly ILogger<RequestValidator> _logger;

        public RequestValidator(IEncryptionService encryptionService, ILogger<RequestValidator> logger)
        {
            _encryptionService = encryptionService ?? throw new ArgumentNullException(nameof(encryptionService));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        public CicoRequestsPayload ValidateAndFetchPayload(Request request, string validationKey)
        {
            _logger.LogDebug("Enter");

            CicoRequestsPayload cicoPayload;
            string decryptedData;

            // A wrong key or damaged data throws from here straight to the caller.
            decryptedData = _encryptionService.Decrypt(request.EncryptedData, validationKey);

            cicoPayload = SafeJsonConverter.Deserialize<CicoRequestsPayload>(decryptedData);

            // A stale or future timestamp throws instead of returning null, so callers only ever
            // receive accepted payloads.
            if (!ValidateRequestTimeStamp(cicoPayload.TimeStamp))
                throw new ApplicationException("Invalid Timestamp");

            _logger.LogDebug("Exit");

            return cicoPayload;

        }

        // Validate the timestamp of the request versus current time(UTC).
        private bool ValidateRequestTimeStamp(DateTime timeStamp)
        {
            _logger.LogDebug("Enter");

            bool isValid = true;
            var currentTime = DateTime.UtcNow;
            // This is the oldest accepted time; for example, at UtcNow 10:00:00 it is 09:58:00.
            var maxMismatchDuration = currentTime.AddSeconds(-requestExpiryTime);
            // Ticks are compared without converting `DateTime.Kind`, so the payload time must
            // already be UTC; at now 10:00:00, 09:58:30 passes, 09:57:59 fails, and any future
            // time fails.
            if (timeStamp < maxMismatchDuration || timeStamp > currentTime)
            {
                isValid = false;
                // Log mismatch
                _logger.LogError($"Invalid request timestamp. Time of Request: {timeStamp}, Current time: {currentTime}");
            }

            _logger.LogDebug("Exit");

            return isValid;
        }

    }
}
