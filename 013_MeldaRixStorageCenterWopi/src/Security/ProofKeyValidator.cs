/*
 * Validates the WOPI proof headers sent with an Office Online request. Validate checks that
 * X-WOPI-TimeStamp is a number inside an allowed window, fetches the current and old proof keys,
 * and hands them to ValidateRequest. ValidateRequest rebuilds the signed bytes from the access
 * token, the URL and the timestamp and verifies them. Every failure is logged with the slim
 * action-state fields and returns false instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.Extensions.Logging;
using MeldaRix.StorageCenter.Wopi.Configuration;
using MeldaRix.StorageCenter.Wopi.Context;
using MeldaRix.StorageCenter.Wopi.Extensions;
using MeldaRix.StorageCenter.Wopi.Operations;
using MeldaRix.Storage.Wopi.Server.BusinessLogic.Operations;
using MeldaRix.Storage.Wopi.Server.BusinessLogic.Security;

namespace MeldaRix.StorageCenter.Wopi.Security;

public class ProofKeyValidator : IProofKeyValidator
{
    private readonly IWopiDiscoveryService _wopiDiscoveryService;
    private readonly IOfficeOnlineSignatureVerifier _signatureVerifier;
    private readonly IClock _clock;
    private readonly IWopiConfig _wopiConfig;
    private readonly ILogger<ProofKeyValidator> _logger;

    public ProofKeyValidator(IWopiDiscoveryService wopiDiscoveryService,
        IOfficeOnlineSignatureVerifier signatureVerifier, IClock clock, IWopiConfig wopiConfig,
        ILogger<ProofKeyValidator> logger)
    {
        _wopiDiscoveryService = wopiDiscoveryService ?? throw new ArgumentNullException(nameof(wopiDiscoveryService));
        _signatureVerifier = signatureVerifier ?? throw new ArgumentNullException(nameof(signatureVerifier));
        _clock = clock ?? throw new ArgumentNullException(nameof(clock));
        _wopiConfig = wopiConfig ?? throw new ArgumentNullException(nameof(wopiConfig));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public bool Validate(HttpRequest request, WopiActionState actionState)
    {
        // A missing header becomes an empty string, so it fails the same number check as text such
        // as "abc".
        string timeStamp = request.Headers["X-WOPI-TimeStamp"].FirstOrDefault() ?? string.Empty;
        if (!long.TryParse(timeStamp, out long ts))
        {
            _logger.LogError(actionState.ToSlimLogState(new Dictionary<string, object>
            {
                ["RequestTimeStamp"] = timeStamp
            }), "ProofKeyValidation failed. Time-stamp is not a number");
            return false;
        }

        if (!ValidateTimeStamp(actionState, ts))
        {
            return false;
        }

        string? proofKey = null;
        string? oldProofKey = null;

        // A discovery failure is only logged: both keys stay null, and the empty-key check below
        // turns that into a false result.
        try
        {
            var proofKeys = _wopiDiscoveryService.GetProofKeys();
            proofKey = proofKeys.ProofKey;
            oldProofKey = proofKeys.OldProofKey;
        }
        // lgtm [cs/catch-of-all-exceptions]
        catch (Exception exception)
        {
            _logger.LogError(actionState.ToSlimLogState(), "ProofKeyValidation failed. Unable to retrieve proof keys. ExceptionType: {0}",
                exception.GetType().FullName);
        }

        // Validation stops here only when both keys are null or empty; if just one is present, the
        // other is passed on unchanged, null or empty.
        if (string.IsNullOrEmpty(proofKey) && string.IsNullOrEmpty(oldProofKey))
        {
            _logger.LogError(actionState.ToSlimLogState(new Dictionary<string, object?>
                {
                    ["ProofKeyLength"] = proofKey?.Length,
                    ["OldProofKeyLength"] = oldProofKey?.Length
                }),
                "ProofKeyValidation failed. Proof keys are null or empty");
            return false;
        }

        return ValidateRequest(request, actionState, ts, proofKey!, oldProofKey!);
    }

    /// <summary>
    /// Reads the header as DateTime ticks (100-nanosecond units since 0001-01-01) and accepts times
    /// from (expiry + 20) minutes before UTC now to expiry minutes after, both bounds included.
    /// With OfficeOnlineRequestExpiryTimeInMins = 20 and now 12:00 UTC, 11:20 through 12:20 pass
    /// and 11:19 fails.
    /// </summary>
    private bool ValidateTimeStamp(WopiActionState actionState, long requestTimeStamp)
    {
        DateTime ts = new DateTime(requestTimeStamp);
        DateTime utcNow = _clock.GetCurrentTime().ToUniversalTime();
        DateTime maxAllowed = utcNow.AddMinutes(_wopiConfig.OfficeOnlineRequestExpiryTimeInMins);
        DateTime minAllowed = utcNow.AddMinutes(-1 * (_wopiConfig.OfficeOnlineRequestExpiryTimeInMins + 20));

        bool timeRangeMatched = DateTime.Compare(minAllowed, ts) <= 0 && DateTime.Compare(maxAllowed, ts) >= 0;

        if (!timeRangeMatched)
        {
            _logger.LogError(actionState?.ToSlimLogState(new Dictionary<string, object>
                {
                    ["RequestTimeStamp"] = requestTimeStamp,
                    ["TimeOfRequest"] = ts,
                    ["MinAllowedTime"] = minAllowed,
                    ["MaxAllowedTime"] = maxAllowed
                }) ?? new Dictionary<string, object>(),
                "ProofKeyValidation failed. Invalid TimeStamp");
        }

        return timeRangeMatched;
    }

    /// <summary>
    /// Rebuilds the signed byte sequence: a 4-byte length and the UTF-8 access token, then a 4-byte
    /// length and the UTF-8 upper-cased URL, then the length 8 and the 8-byte timestamp. For a
    /// 10-byte token the buffer starts with 00 00 00 0A on a little-endian host.
    /// </summary>
    private bool ValidateRequest(HttpRequest request, WopiActionState actionState, long timeStamp,
        string proofKey, string oldProofKey)
    {
        string? encodedSignature = request.Headers["X-WOPI-Proof"].FirstOrDefault() ?? string.Empty;
        string? encodedOldSignature = request.Headers["X-WOPI-ProofOld"].FirstOrDefault() ?? string.Empty;

        string url = request.GetEncodedUrl();
        string httpsUrl = url.Replace("http://", "https://");

        byte[] accessTokenBytes = Encoding.UTF8.GetBytes(actionState.AccessToken);
        byte[] urlBytes = Encoding.UTF8.GetBytes(httpsUrl.ToUpperInvariant());
        byte[] timeStampBytes = EncodeNumber(timeStamp);

        List<byte> buffer = new List<byte>(4 + accessTokenBytes.Length + 4 + urlBytes.Length + 4 + timeStampBytes.Length);

        buffer.AddRange(EncodeNumber(accessTokenBytes.Length));
        buffer.AddRange(accessTokenBytes);
        buffer.AddRange(EncodeNumber(urlBytes.Length));
        buffer.AddRange(urlBytes);
        buffer.AddRange(EncodeNumber(timeStampBytes.Length));
        buffer.AddRange(timeStampBytes);
        byte[] buf = buffer.ToArray();

        bool isSignatureValid = false;
        try
        {
            // Tries three pairs in order: current proof with current key, old proof with current
            // key, then current proof with old key. The first success skips the rest, and an
            // exception from any attempt ends the checks with the result still false.
            isSignatureValid = _signatureVerifier.Verify(buf, encodedSignature, proofKey)
                               || _signatureVerifier.Verify(buf, encodedOldSignature, proofKey)
                               || _signatureVerifier.Verify(buf, encodedSignature, oldProofKey);
        }
        // lgtm [cs/catch-of-all-exceptions]
        catch (Exception exception)
        {
            _logger.LogError(actionState.ToSlimLogState(), "Exception is thrown while verifying OOS request signature. ExceptionType: {0}",
                exception.GetType().FullName);
        }

        if (!isSignatureValid)
        {
            _logger.LogError(actionState.ToSlimLogState(new Dictionary<string, object?>
                {
                    ["ProofKeyLength"] = proofKey?.Length,
                    ["OldProofKeyLength"] = oldProofKey?.Length,
                    ["TimeStamp"] = timeStamp,
                    ["RequestUrl"] = LogRedaction.RedactUrl(url),
                    ["RequestUrlHasUnicodeChars"] = url.Contains("\\u"),
                    ["RequestUrlHasPercentEncodedChars"] = url.Contains("%"),
                    ["UrlHasUnicodeChars"] = httpsUrl?.Contains("\\u"),
                    ["UrlHasPercentEncodedChars"] = httpsUrl?.Contains("%"),
                    ["AbsoluteAndOriginalUrlsSame"] = request.GetEncodedUrl() == request.GetDisplayUrl()
                }),
                "ProofKeyValidation failed. Signature is not valid");
        }

        return isSignatureValid;
    }

    /// <summary>
    /// Reverses BitConverter's machine-order bytes, which on a little-endian host gives big-endian,
    /// so 10 becomes 00 00 00 0A.
    /// </summary>
    private static byte[] EncodeNumber(int value)
    {
        return BitConverter.GetBytes(value).Reverse().ToArray();
    }

    /// <summary>
    /// The long overload produces 8 bytes the same way, which is why the timestamp's length prefix
    /// is 8.
    /// </summary>
    private static byte[] EncodeNumber(long value)
    {
        return BitConverter.GetBytes(value).Reverse().ToArray();
    }
}
