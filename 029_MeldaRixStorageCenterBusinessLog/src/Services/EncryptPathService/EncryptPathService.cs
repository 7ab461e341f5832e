/*
 * Turns a path into an encrypted, URL-friendly identifier for one of two providers. The provider
 * name is matched case-insensitively against "cifs" or "sp", and it selects which connector's
 * configured key is unprotected. That key and the path go to OnPremise.EncryptKeyAES, and EncodeId
 * then rewrites the Base64 output. Any other provider gives an error result instead of an
 * exception.
 */
using Microsoft.Extensions.Logging;
using MeldaRix.Libraries.Logging;
using MeldaRix.Libraries.StorageCenter;
using MeldaRix.Libraries.V6Compatibility;
using MeldaRix.StorageCenter.BusinessLogic.Models.ResponseModels;
using MeldaRix.StorageCenter.Common.Configuration;
using MeldaRix.StorageCenter.Common.Extensions;
using MeldaRix.StorageCenter.Common.Security;

namespace MeldaRix.StorageCenter.BusinessLogic.Services.EncryptPathService;

public class EncryptPathService : IEncryptPathService
{
    private readonly ILogger<EncryptPathService> _logger;

    public EncryptPathService()
        : this(new SzcLogger<EncryptPathService>())
    {
    }

    public EncryptPathService(ILogger<EncryptPathService> logger)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public EncryptPathResult EncryptPath(string provider, string path)
    {
        using (MeldaRix.StorageCenter.Common.Extensions.LoggerExtensions.BeginScope(_logger, nameof(EncryptPath)))
        {
            string encryptedId;
            if (string.Equals(provider, "cifs", StringComparison.OrdinalIgnoreCase))
            {
                // The two branches differ only in which options type supplies the protected key.
                string keystr = PlatformEncryption.UnprotectBase64(V6Config.Get<NetworkShareConnectorOptions>().TempData3);
                encryptedId = EncodeId(OnPremise.EncryptKeyAES(path, keystr, true));
            }
            else if (string.Equals(provider, "sp", StringComparison.OrdinalIgnoreCase))
            {
                string keystr = PlatformEncryption.UnprotectBase64(V6Config.Get<SharePointConnectorOptions>().TempData4);
                encryptedId = EncodeId(OnPremise.EncryptKeyAES(path, keystr, true));
            }
            else
            {
                return BaseActionResult<string, EncryptPathResult>.CreateErrorResult("Bad provider");
            }

            return BaseActionResult<string, EncryptPathResult>.CreateSuccessResult(encryptedId);
        }
    }

    /// <summary>
    /// Replaces the Base64 characters '/', '+' and '=' with '!', '-' and '_' before URI escaping,
    /// so "ab+/=" becomes "ab-!_".
    /// </summary>
    private static string EncodeId(string base64) => Uri.EscapeUriString(base64.Replace('/', '!').Replace('+', '-').Replace('=', '_'));
}
