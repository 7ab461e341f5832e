/*
 * Validates and stores a replacement zone passphrase. CheckNewPassphrase first applies the local
 * strength rule, then asks the primary config server for configuration using the candidate, and
 * treats a non-null reply as a match. SavePassphraseToRegistry encrypts the passphrase and writes
 * it into the writable StorageCenterOptions. Neither method calls the other, so a caller that
 * wants validation must run CheckNewPassphrase before saving. Both return a BaseActionResult built
 * by two private helpers, and the error helper also logs.
 */
using Microsoft.Extensions.Logging;
using MeldaRix.Libraries;
using MeldaRix.Libraries.Logging;
using MeldaRix.Libraries.Security;
using MeldaRix.Libraries.StorageCenter;
using MeldaRix.Libraries.StorageCenter.ConfigServiceHelpers;
using MeldaRix.Libraries.StorageCenter.StaticWrappers;
using MeldaRix.Libraries.V6Compatibility;
using MeldaRix.StorageCenter.ConfigService.BusinessLogic.Models;
using System;

namespace MeldaRix.StorageCenter.ConfigService.BusinessLogic.Services
{
    public class UpdatePassphraseService : IUpdatePassphraseService
    {
        #region members and constructors

        private readonly IOnPremiseWrapper _onPremiseWrapper;
        private readonly IPlatformEncryptionWrapper _platformEncryptionWrapper;
        private readonly IConfigServiceUtility _configServiceUtility;
        private readonly IConfigServiceWrapper _configServiceWrapper;
        private readonly ILogger<UpdatePassphraseService> _logger;

        /// <summary>
        /// Builds the default concrete wrappers and logger and passes them to the main constructor.
        /// </summary>
        public UpdatePassphraseService()
            : this(
                  new OnPremiseWrapper(),
                  new PlatformEncryptionWrapper(),
                  new ConfigServiceUtility(),
                  new ConfigServiceWrapper(),
                  new SzcLogger<UpdatePassphraseService>()
                  )
        { }

        /// <summary>
        /// Every dependency is required; a null one throws ArgumentNullException at construction
        /// rather than at first use.
        /// </summary>
        public UpdatePassphraseService(
            IOnPremiseWrapper onPremiseWrapper,
            IPlatformEncryptionWrapper platformEncryptionWrapper,
            IConfigServiceUtility configServiceUtility,
            IConfigServiceWrapper configServiceWrapper,
            ILogger<UpdatePassphraseService> logger)
        {
            _onPremiseWrapper = onPremiseWrapper ?? throw new ArgumentNullException(nameof(onPremiseWrapper));
            _platformEncryptionWrapper = platformEncryptionWrapper ?? throw new ArgumentNullException(nameof(platformEncryptionWrapper));
            _configServiceUtility = configServiceUtility ?? throw new ArgumentNullException(nameof(configServiceUtility));
            _configServiceWrapper = configServiceWrapper ?? throw new ArgumentNullException(nameof(configServiceWrapper));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        #endregion

        public bool IsPrimaryConfigServer()
        {
            // A null answer from the wrapper counts as false.
            return _onPremiseWrapper.GetIsPrimaryConfigServer().GetValueOrDefault();
        }

        public BaseActionResult CheckNewPassphrase(string passphrase)
        {
            _logger.LogDebug("UpdatePassHandler Enter");

            try
            {
                // A passphrase that fails the strength rule is rejected before any server call.
                if (!_configServiceUtility.ValidatePassphraseForMinRequirement(passphrase))
                {
                    return ErrorActionResult(ErrorMessages.MinPassphraseRequirements);
                }

                // Only a non-null config counts as success; a null reply falls through to the
                // mismatch result at the end.
                if (_configServiceWrapper.GetConfigfromCS(ConfigServerType.Primary, true, passphrase, true) != null)
                {
                    return SuccessActionResult();
                }
            }
            catch (Exception ex)
            {
                // Exceptions are classified by exact, case-sensitive message text, so a change to
                // the thrown text moves that case to the generic mismatch result.
                if (ex.Message == "UpdatePassphrase")
                {
                    return ErrorActionResult(ErrorMessages.PassphraseMismatch);
                }
                else if (ex.Message == "Not Configured")
                {
                    // The user message is left empty while the log gets the internal text, and the
                    // NotConfigured code lets the caller tell this case apart.
                    return ErrorActionResult(string.Empty, "SZ is not configured, redirecting to admin page", ErrorCodes.NotConfigured);
                }
            }

            // Also reached for any other exception, whose own message is not logged.
            return ErrorActionResult(ErrorMessages.PassphraseMismatch);
        }

        public BaseActionResult SavePassphraseToRegistry(string passphrase)
        {
            // Only the protected form of the passphrase is written; the plain text is passed to
            // nothing but this call.
            string encryptedPassPhrase = _platformEncryptionWrapper.ProtectBase64(passphrase);

            // If TryUpdate reports false, the method returns a FailedToSavePassphrase result.
            if (!V6Config.GetWritable<MeldaRix.StorageCenter.Common.Configuration.StorageCenterOptions>().TryUpdate(x => x.SetTempData1(encryptedPassPhrase)))
            {
                return ErrorActionResult(ErrorMessages.FailedToSavePassphrase);
            }

            return SuccessActionResult();
        }

        private BaseActionResult ErrorActionResult(string userErrorMessage, string internalErrorMessage = "", ErrorCodes errorCode = ErrorCodes.None)
        {
            // Logs the internal text when one is given, otherwise the user text; the
            // not-configured case, for example, logs the redirect note while Message stays empty.
            _logger.LogError(string.IsNullOrEmpty(internalErrorMessage) ? userErrorMessage : internalErrorMessage);

            return new BaseActionResult
            {
                Message = userErrorMessage,
                ErrorCode = errorCode,
                IsSuccess = false
            };
        }

        private BaseActionResult SuccessActionResult()
        {
            // Message stays null and ErrorCode stays None.
            return new BaseActionResult { IsSuccess = true };
        }
    }
}
