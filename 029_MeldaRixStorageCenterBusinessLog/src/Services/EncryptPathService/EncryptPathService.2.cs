/*
 * Encrypts a path for one of two provider names and returns it as a URL-safe id wrapped in a
 * result object. EncryptPath picks a protected key from configuration by provider, unprotects it,
 * encrypts the path with OnPremise.EncryptKeyAES and passes the output through EncodeId. Any other
 * provider gets an error result without touching configuration.
 */
using System;
using Microsoft.Extensions.Logging;
using MeldaRix.Libraries.Logging;
using MeldaRix.Libraries.StorageCenter;
using MeldaRix.Libraries.V6Compatibility;
using MeldaRix.StorageCenter.BusinessLogic.Models.ResponseModels;
using MeldaRix.StorageCenter.Common.Extensions;
using MeldaRix.StorageCenter.Common.Security;

namespace MeldaRix.StorageCenter.BusinessLogic.Services.EncryptPathService
{
    public class EncryptPathService : IEncryptPathService
    {
        private readonly ILogger<EncryptPathService> _logger;

        public EncryptPathService() : this(new SzcLogger<EncryptPathService>())
        {
        }

        public EncryptPathService(ILogger<EncryptPathService> logger)
        {
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        /// <summary>
        /// Encrypt path method
        /// </summary>
        /// <param name="provider">Provider name</param>
        /// <param name="path">Path to encrypt</param>
        /// <returns>Encrypt path result model</returns>
        public EncryptPathResult EncryptPath(string provider, string path)
        {
            using (Common.Extensions.LoggerExtensions.BeginScope(_logger, nameof(EncryptPath)))
            {
                string res;
                // Provider names are compared case-insensitively, so "CIFS" and "cifs" take the
                // same branch. Each branch reads its key from a different options type.
                if (String.Equals(provider, "cifs", StringComparison.OrdinalIgnoreCase))
                {
                    var key = PlatformEncryption.UnprotectBase64(V6Config.Get<Common.Configuration.NetworkShareConnectorOptions>().TempData3);
                    res = EncodeId(OnPremise.EncryptKeyAES(path, key, true));
                    
                }
                else if (String.Equals(provider, "sp", StringComparison.OrdinalIgnoreCase))
                {
                    var key = PlatformEncryption.UnprotectBase64(V6Config.Get<Common.Configuration.SharePointConnectorOptions>().TempData4);
                    res = EncodeId(OnPremise.EncryptKeyAES(path, key, true));
                }
                else
                {
                    // An unknown, empty or null provider returns the error result here, so no key
                    // is loaded and no encryption is attempted.
                    return BaseActionResult<string, EncryptPathResult>.CreateErrorResult("Bad provider");
                }
                return BaseActionResult<string, EncryptPathResult>.CreateSuccessResult(res);
            }
        }

        /// <summary>
        /// Encode id method
        /// Probably don't need id scrubbing anymore since Uri.EscapeUriString
        /// </summary>
        /// <param name="base64">Base64 str</param>
        /// <returns>string of encoded id</returns>
        private static string EncodeId(string base64)
        {
            // Three base64 characters are swapped before escaping: '/' becomes '!', '+' becomes
            // '-' and '=' becomes '_', so "ab+/c=" becomes "ab-!c_". EscapeUriString then
            // percent-encodes any other characters it does not allow.
            return Uri.EscapeUriString(base64.Replace('/', '!').Replace('+', '-').Replace('=', '_'));
        }
    }
}
