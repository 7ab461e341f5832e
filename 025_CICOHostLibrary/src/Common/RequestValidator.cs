/*
 * Turns an encrypted request into a CICORequestsPayload and enforces a freshness window on its
 * timestamp. The payload is decrypted with the caller's key and service and deserialized from
 * JSON. It is rejected with ApplicationException when its timestamp is too old or lies in the
 * future.
 */
using CICOHostLibrary.Model;
using log4net;
using MeldaRix.Libraries;
using MeldaRix.Libraries.Common;
using MeldaRix.Libraries.Security.Cryptography;
using System;

namespace CICOHostLibrary.Common
{
    public class RequestValidator : IRequestValidator
    {
        private static ILog log = LogManager.GetLogger(typeof(RequestValidator));
        private const int requestExpiryTime = 120; //seconds
        private const string PayloadKey = "payload";
        private const string TimestampKey = "timestamp";

        public CICORequestsPayload ValidateAndFetchPayload(Request request, string validationKey, IEncryptionService encryptionService)
        {
            log.Debug("Enter");
            CICORequestsPayload cicoRequest = SafeJsonConverter.Deserialize<CICORequestsPayload>(encryptionService.Decrypt(request.EncryptedData, validationKey));
            if (!ValidateRequestTimeStamp(cicoRequest.TimeStamp))
            {
                throw new ApplicationException("Invalid Timestamp");
            }
            log.Debug("Exit");
            return cicoRequest;
        }

        private bool ValidateRequestTimeStamp(DateTime timeStamp)
        {
            log.Debug("Enter");
            bool isValid = true;

            DateTime currDatetime = DateTime.UtcNow;
            // The accepted window is the 120 seconds up to the current UTC time. At 12:00:00,
            // 11:58:00 passes, 11:57:59 is too old and 12:00:01 counts as future, with no
            // allowance for clock skew.
            DateTime minDateTime = currDatetime.AddSeconds(-1 * requestExpiryTime);
            if (timeStamp < minDateTime || timeStamp > currDatetime) //anti-replay detection
            {
                isValid = false;
                log.Error($"Invalid request timestamp. Time of Request: {timeStamp}, Current time: {currDatetime}");
            }

            log.Debug("Exit");
            return isValid;
        }
    }
}
