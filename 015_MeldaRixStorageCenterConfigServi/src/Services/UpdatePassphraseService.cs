/*
 * Checks and stores a new zone passphrase. CheckNewPassphrase first tests the passphrase against
 * the strength rule, then uses it to load the storage center configuration from the SQL config
 * server. Only a non-null configuration counts as success; any other outcome becomes a mismatch or
 * not-configured error. SavePassphraseToRegistry protects the passphrase with the platform
 * encryption wrapper and writes the Base64 output into the storage center options as temp data.
 * Both methods report through BaseActionResult objects built by two private helpers, and the error
 * helper logs every failure.
 */
using Microsoft.Extensions.Logging;
using MeldaRix.Libraries.Logging;
using MeldaRix.Libraries.Security;
using MeldaRix.Libraries.StorageCenter;
using static MeldaRix.Libraries.StorageCenter.ConfigServiceHelpers;
using MeldaRix.Libraries.StorageCenter.StaticWrappers;
using MeldaRix.Libraries.V6Compatibility;
using MeldaRix.StorageCenter.Common.Configuration;
using MeldaRix.StorageCenter.Common.Utilities;
using MeldaRix.StorageCenter.ConfigService.BusinessLogic.Models;
using System;

namespace MeldaRix.StorageCenter.ConfigService.BusinessLogic.Services
{
    public class UpdatePassphraseService : IUpdatePassphraseService
    {
        private readonly IOnPremiseWrapper _onPremiseWrapper;
        private readonly IPlatformEncryptionWrapper _platformEncryptionWrapper;
        private readonly IConfigServiceUtility _configServiceUtility;
        private readonly IConfigServiceWrapper _configServiceWrapper;
        private readonly ILogger<UpdatePassphraseService> _logger;

        /// <summary>
        /// Wires a concrete default for each dependency through the checked constructor below.
        /// </summary>
        public UpdatePassphraseService()
            : this(new OnPremiseWrapper(), 
                  new PlatformEncryptionWrapper(), 
                  new ConfigServiceUtility(),
                  new ConfigServiceWrapper(),
                  new SzcLogger<UpdatePassphraseService>())
        {
        }

        /// <summary>
        /// Throws ArgumentNullException for any null dependency, so every field is non-null after
        /// construction.
        /// </summary>
        public UpdatePassphraseService(IOnPremiseWrapper onPremiseWrapper,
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

        public bool IsPrimaryConfigServer()
        {
            // A null answer from the wrapper is treated as not primary.
            return _onPremiseWrapper.GetIsPrimaryConfigServer() ?? false;
        }

        public BaseActionResult CheckNewPassphrase(string passphrase)
        {
            _logger.LogDebug("UpdatePassHandler Enter");

            try
            {
                // The strength check comes first, so a weak passphrase is rejected without
                // contacting the config server.
                var isPassphraseValid = _configServiceUtility.ValidatePassphraseForMinRequirement(passphrase);
                if (!isPassphraseValid)
                {
                    return ErrorActionResult(ErrorMessages.MinPassphraseRequirements);
                }

                // Loads the configuration using the given passphrase; a null result falls through
                // to the mismatch error at the end.
                var storageCenterConfig = _configServiceWrapper.GetConfigfromCS(configServerType: ConfigServerType.SQL, isNotSZC: true, passphrase: passphrase, promptForPassPhrase: true);
                if (storageCenterConfig != null)
                {
                    return SuccessActionResult();
                }
            }
            catch (Exception ex)
            {
                // Exceptions are told apart only by their exact message text: "UpdatePassphrase"
                // maps to a mismatch and "Not Configured" to the NotConfigured code. Any other
                // exception is swallowed and ends as a mismatch below.
                if (ex.Message == "UpdatePassphrase")
                {
                    return ErrorActionResult(ErrorMessages.PassphraseMismatch);
                }
                else if (ex.Message == "Not Configured")
                {
                    // Returns an empty user message with the NotConfigured code, and the internal
                    // text is what gets logged.
                    return ErrorActionResult(String.Empty, "SZ is not configured, redirecting to admin page", ErrorCodes.NotConfigured);
                }
            }

            // Reached when the configuration is null or an unrecognised exception was caught.
            return ErrorActionResult(ErrorMessages.PassphraseMismatch);
        }

        public BaseActionResult SavePassphraseToRegistry(string passphrase)
        {
            // Only the protected Base64 form of the passphrase is written to the options.
            string encryptedPassPhrase = this._platformEncryptionWrapper.ProtectBase64(passphrase);

            var options = V6Config.GetWritable<StorageCenterOptions>();
            // A false result from TryUpdate becomes a FailedToSavePassphrase error, and nothing is
            // retried.
            if (!options.TryUpdate(x => x.SetTempData1(encryptedPassPhrase)))
            {
                return ErrorActionResult(ErrorMessages.FailedToSavePassphrase);
            }

            return SuccessActionResult();
        }

        #region Private methods

        private BaseActionResult ErrorActionResult(string userErrorMessage, string internalErrorMessage = "", ErrorCodes errorCode = ErrorCodes.None)
        {
            // Logs the internal message when one is given and the user message otherwise; the
            // NotConfigured case logs its redirect text while returning an empty Message.
            _logger.LogError(string.IsNullOrEmpty(internalErrorMessage) ? userErrorMessage : internalErrorMessage);

            return new BaseActionResult()
            {
                Message = userErrorMessage,
                ErrorCode = errorCode,
                IsSuccess = false
            };
        }

        /// <summary>
        /// A success result carries no message and ErrorCode None, the enum's default.
        /// </summary>
        private BaseActionResult SuccessActionResult()
        {
            return new BaseActionResult()
            {
                IsSuccess = true
            };
        }

        #endregion
    }
}
