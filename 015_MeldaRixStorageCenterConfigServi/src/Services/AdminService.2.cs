/*
 * Backs the admin configuration of a storage zone controller. It checks inputs such as ICAP URLs,
 * Azure and S3 credentials, network share access and domain service accounts, then saves zone,
 * connector, storage and preview settings. Save is the main path: it normalizes the request and
 * validates it, then either updates an already registered controller or creates or joins a zone,
 * and finally writes bindings, feature flags, cloud storage settings, queues and connector lists.
 * Secrets protected by the passphrase move between the keys file in the storage location, the
 * local options store and the primary configuration server. Several helpers fill ref strings so
 * that keys computed in one step can be written to disk by a later one. Save stops at the first
 * failing step and undoes nothing already written, except the controller and zone deletions it
 * does when a create or join fails to save.
 */
using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Management;
using System.DirectoryServices.AccountManagement;
using System.Security.Cryptography;
using System.Text;
using MeldaRix.Libraries;
using MeldaRix.Libraries.Common.Extensions;
using MeldaRix.Libraries.Logging;
using MeldaRix.Libraries.RegistryUtils;
using MeldaRix.Libraries.LogUtils;
using MeldaRix.Libraries.ScanService.ICAP;
using MeldaRix.Libraries.StorageInterfaces;
using MeldaRix.Libraries.StorageCenter;
using MeldaRix.Libraries.StorageCenter.StorageConfig;
using MeldaRix.Libraries.StorageCenter.V3APIUtils;
using MeldaRix.Libraries.Viewers.Wopi;
using MeldaRix.StorageCenter.Common.Extensions;
using MeldaRix.StorageCenter.Common.Configuration;
using MeldaRix.StorageCenter.Common.Security;
using MeldaRix.StorageCenter.ConfigService.BusinessLogic.Models;
using MeldaRix.Libraries.V6Compatibility;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace MeldaRix.StorageCenter.ConfigService.BusinessLogic.Services
{
    /// <summary>
    /// Has no state of its own beyond the injected services. Every decision is made from the
    /// request context, the options store and the configuration server.
    /// </summary>
    public class AdminService : IAdminService
    {
        /// <summary>
        /// Name of the keys file kept in the storage location. It holds the encrypted entries
        /// "SCData1", "testNew", "SCData5" and "SCData4", and may also hold "SCData3", which is
        /// read only as a fallback.
        /// </summary>
        private const string SCKeysFileName = "SCKeys.txt";
        private readonly IOnPremiseWrapper _onPremiseWrapper;
        private readonly IAccountsService _accountsService;
        private readonly IWopiHelper _wopiHelper;
        private readonly IMeldaRixAuthService _meldaRixAuthService;
        private readonly IConfigServiceUtility _configServiceUtility;
        private readonly IRegistryUtil _registryUtil;
        private readonly IOptionsMonitor<MeldaRix.StorageCenter.Common.Configuration.NetworkShareConnectorOptions> _ncOptions;
        private readonly IOptionsMonitor<MeldaRix.StorageCenter.Common.Configuration.SharePointConnectorOptions> _spOptions;
        private readonly ILogger<AdminService> _logger;
        private readonly IConfigurationService _configurationService;

        public AdminService(IOnPremiseWrapper onPremiseWrapper, IAccountsService accountsService,
            IWopiHelper wopiHelper, IMeldaRixAuthService meldaRixAuthService, IConfigServiceUtility configServiceUtility,
            IRegistryUtil registryUtil, IOptionsMonitor<MeldaRix.StorageCenter.Common.Configuration.NetworkShareConnectorOptions> ncOptions,
            IOptionsMonitor<MeldaRix.StorageCenter.Common.Configuration.SharePointConnectorOptions> spOptions, ILogger<AdminService> logger, IConfigurationService configurationService)
        {
            // Null is rejected for most dependencies, so a missing service fails at construction
            // rather than midway through a save. The two options monitors and the configuration
            // service are stored as given, without this check.
            _onPremiseWrapper = onPremiseWrapper ?? throw new ArgumentNullException(nameof(onPremiseWrapper));
            _accountsService = accountsService ?? throw new ArgumentNullException(nameof(accountsService));
            _wopiHelper = wopiHelper ?? throw new ArgumentNullException(nameof(wopiHelper));
            _meldaRixAuthService = meldaRixAuthService ?? throw new ArgumentNullException(nameof(meldaRixAuthService));
            _configServiceUtility = configServiceUtility ?? throw new ArgumentNullException(nameof(configServiceUtility));
            _registryUtil = registryUtil ?? throw new ArgumentNullException(nameof(registryUtil));
            _ncOptions = ncOptions;
            _spOptions = spOptions;
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _configurationService = configurationService;
        }

        /// <summary>
        /// Reads the provider type on every call, so a provider change saved earlier in the same
        /// Save is seen by later calls.
        /// </summary>
        public bool IsAzureEnabledInRegistry() => _onPremiseWrapper.GetStorageProviderType() == StorageProviderType.Azure;

        public bool IsS3EnabledInRegistry() => _onPremiseWrapper.GetStorageProviderType() == StorageProviderType.S3;

        /// <summary>
        /// Returns false when the configuration service is not set up yet or when reading the
        /// options throws. Callers treat "not primary" as the safe default in both cases.
        /// </summary>
        public bool IsPrimaryConfigServer()
        {
            bool bisPrimaryCS = false;
            try
            {
                if (ConfigServiceHelpers.IsCSConfigured())
                {
                    // The comparison with true maps an unset (null) flag to false.
                    bisPrimaryCS = V6Config.Get<StorageCenterOptions>().IsPrimaryConfigServer == true;
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "IsPrimaryConfigServer Exception");
            }

            _logger.LogDebug($"IsPrimaryConfigServer Exit - {bisPrimaryCS}");
            return bisPrimaryCS;
        }

        /// <summary>
        /// Connectors need at least one of these two IIS authentication modules. Each is looked up
        /// in the registry by IsIISComponentInstalled.
        /// </summary>
        private bool ValidateIISAuth()
        {
            return (IsIISComponentInstalled("BasicAuthentication") || IsIISComponentInstalled("WindowsAuthentication"));
        }

        public BaseActionResult ValidateIcapDlpUrl(string icapUrlInput)
        {
            // DLP servers are probed in request-modification mode, and antivirus servers (next
            // method) in response-modification mode.
            return ValidateIcapServerUrl(icapUrlInput, IcapMode.REQMOD);
        }

        public BaseActionResult ValidateIcapAVUrl(string icapUrlInput)
        {
            return ValidateIcapServerUrl(icapUrlInput, IcapMode.RESPMOD);
        }

        /// <summary>
        /// Checks S3 keys by listing the account's buckets with the configured endpoint and
        /// path-style setting. An empty key, a null list, an empty list and an exception each give
        /// a failure with its own message. Only a non-empty list succeeds, and it carries the
        /// bucket names that Save later searches for the chosen bucket.
        /// </summary>
        public S3CredentialsValidationResult GetS3BucketList(string s3AccessKey, string s3SecretKey)
        {
            if (string.IsNullOrEmpty(s3AccessKey) || string.IsNullOrEmpty(s3SecretKey))
            {
                return new S3CredentialsValidationResult
                {
                    IsSuccess = false,
                    Message = "Required credentials are missing."
                };
            }

            try
            {
                var endpointAddress = ((CloudStorageConfigSource)S3CloudStorageConfigSource.Default).GetEndpointAddress();
                var forcePathStyle = S3CloudStorageConfigSource.Default.GetS3ForcePathStyle();
                var s3Storage = StorageUtils.GetNewS3CloudStorage(s3AccessKey, s3SecretKey, endpointAddress, forcePathStyle);
                // Blocks until the asynchronous listing finishes. Errors from the call land in the
                // catch below.
                var containers = s3Storage.GetContainerList().ExecuteSync();

                if (containers == null)
                {
                    return new S3CredentialsValidationResult
                    {
                        IsSuccess = false,
                        Message = "Validation failed. Please verify that the credentials are accurate."
                    };
                }

                // Valid keys that see no bucket are still rejected, because Save needs an existing
                // bucket to pick from.
                if (containers.Count == 0)
                {
                    return new S3CredentialsValidationResult
                    {
                        IsSuccess = false,
                        Message = "No bucket found in this account. Please use another account."
                    };
                }

                return new S3CredentialsValidationResult
                {
                    IsSuccess = true,
                    Message = "Validation successful.",
                    BucketNames = containers
                };
            }
            catch (Exception ex)
            {
                this._logger.LogError(ex, "GetS3BucketList error.");
            }

            // Reached only when the try block threw. The user sees the same message as for a null
            // list, and the detail is logged.
            return new S3CredentialsValidationResult
            {
                IsSuccess = false,
                Message = "Validation failed. Please verify that the credentials are accurate."
            };
        }

        /// <summary>
        /// The Azure counterpart of GetS3BucketList. It lists containers through the configured
        /// endpoint and succeeds only when at least one container exists. Save then checks that the
        /// chosen container name is among the returned ContainerNames.
        /// </summary>
        public AzureCredentialsValidationResult GetAzureContainerList(string azureAccountName, string azureSecretKey)
        {
            var azureCredentialsValidationResult = new AzureCredentialsValidationResult();

            if (string.IsNullOrEmpty(azureAccountName) || string.IsNullOrEmpty(azureSecretKey))
            {
                azureCredentialsValidationResult.IsSuccess = false;
                azureCredentialsValidationResult.Message = "Required credentials are missing.";
                return azureCredentialsValidationResult;
            }

            try
            {
                var endpointAddress = ((CloudStorageConfigSource)AzureCloudStorageConfigSource.Default).GetEndpointAddress();
                var azureStorage = StorageUtils.GetNewAzureCloudStorage(azureAccountName, azureSecretKey, endpointAddress);
                var containers = azureStorage.GetContainerList().ExecuteSync();
                if (containers == null)
                {
                    azureCredentialsValidationResult.IsSuccess = false;
                    azureCredentialsValidationResult.Message = "Validation failed. Please verify that the credentials are accurate.";
                    return azureCredentialsValidationResult;
                }

                if (containers.Count == 0)
                {
                    azureCredentialsValidationResult.IsSuccess = false;
                    azureCredentialsValidationResult.Message = "No containers found in this account. Please use another account.";
                    return azureCredentialsValidationResult;
                }

                azureCredentialsValidationResult.IsSuccess = true;
                azureCredentialsValidationResult.Message = "Validation successful.";
                azureCredentialsValidationResult.ContainerNames = containers;
                return azureCredentialsValidationResult;
            }
            catch (Exception ex)
            {
                // Only the account name goes into the log. The secret key is left out.
                this._logger.LogError(ex, "GetAzureContainerList. Account: '" + (azureAccountName ?? string.Empty) + "'");
            }

            azureCredentialsValidationResult.IsSuccess = false;
            azureCredentialsValidationResult.Message = "Validation failed. Please verify that the credentials are accurate.";
            return azureCredentialsValidationResult;
        }

        /// <summary>
        /// Writes the cloud uploader settings locally first. On the primary controller it then
        /// pushes the same settings to the configuration service. The local save must succeed
        /// before the push is tried, and either failure ends the method with a message.
        /// </summary>
        private BaseActionResult SetStorageSpecificRegistryValues(CloudStorageUploaderConfig config)
        {
            this._logger.LogDebug("SetStorageSpecificRegistryValues Enter");

            var result = new BaseActionResult { IsSuccess = true };

            if (!SaveCloudStorageUploaderConfig(config))
            {
                var errorMsg = "Failed to save Object Storage Settings";
                this._logger.LogError(errorMsg);
                result.IsSuccess = false;
                result.Message = errorMsg;
                return result;
            }

            // Secondary controllers skip the push, because they read these settings from the
            // primary.
            if (IsPrimaryConfigServer() && !ConfigServiceHelpers.UpdateCloudStorageUploaderConfigUsingCS(config))
            {
                var errorMsg = "Failed to save Cloud based Object Storage Settings";
                this._logger.LogError(errorMsg);
                result.IsSuccess = false;
                result.Message = errorMsg;
                return result;
            }

            return result;
        }

        /// <summary>
        /// Returns true for a null config, so callers with nothing to store go on. Returns false
        /// for an unknown provider name. For any other provider it first records the provider name,
        /// then saves the provider-specific settings unless the provider is Network, which has
        /// none.
        /// </summary>
        public static bool SaveCloudStorageUploaderConfig(CloudStorageUploaderConfig config)
        {
            if (config == null)
            {
                return true;
            }

            // The provider is kept as text, so it must match an enum member name such as "Azure"
            // or "S3". Anything else is logged and refused.
            if (!Enum.TryParse<StorageProviderType>(config.StorageProvider, out var providerType))
            {
                MeldaRix.Libraries.StorageCenter.LogManager.WriteLog(MeldaRix.Libraries.StorageCenter.LogLevel.Error, LogMessageType.Error, "Provider '" + config.StorageProvider + "' is not supported");
                return false;
            }

            var isSaved = (bool)V6Config.GetWritable<StorageCenterOptions>().TryUpdate(x => x.SetStorageProvider(providerType.ToString()));
            // The Network provider stops after the provider name is written. Azure and S3 also
            // save their credentials through their config source.
            if (isSaved && providerType != StorageProviderType.Network)
            {
                isSaved = MeldaRix.Libraries.StorageCenter.StorageConfig.StorageConfig.GetSource(providerType).SaveConfig(config);
            }

            return isSaved;
        }

        /// <summary>
        /// Creates the SharePoint connector encryption key once per zone. If a key already exists
        /// in the local zone config, the method returns success without touching it, so calling it
        /// again later in Save is harmless. Otherwise a new key is encrypted with the passphrase
        /// and sent to the configuration service along with the connector read and write flags.
        /// </summary>
        public BaseActionResult ConfigureSharePoint(string passPhrase)
        {
            this._logger.LogDebug("ConfigureSharePoint Enter");

            var result = new BaseActionResult();

            //If we are creating or joining a zone, we do not have a passphase, so get it from the registry if one is not provided
            if (string.IsNullOrEmpty(passPhrase))
                passPhrase = OnPremise.GetPassPhraseFromRegistry();

            // A non-empty key here means SharePoint was set up before, so the else branch returns
            // success at once.
            string spKey = ConfigServiceHelpers.GetSharePointEncryptionKey(ConfigServiceHelpers.ConfigServerType.LocalStorageZoneConfig);
            if (string.IsNullOrEmpty(spKey))
            {
                var cloudStorageConfig = new SharePointConfig();
                var encryptKey = OnPremise.CreateEncryptionKey();
                if (string.IsNullOrEmpty(encryptKey))
                {
                    var errorMsg = "Failed to create SharePoint encryption key";
                    this._logger.LogError(errorMsg);
                    result.IsSuccess = false;
                    result.Message = errorMsg;
                    result.ErrorCode = ErrorCodes.ConnectorConfiguration;
                    return result;
                }

                // The new key is stored only in this passphrase-encrypted form. An empty result
                // counts as an encryption failure.
                var encryptString = OnPremise.EncryptKeyAES(encryptKey, passPhrase, true);
                if (string.IsNullOrEmpty(encryptString))
                {
                    var errorMsg = "Failed to encrypt SharePoint encryption key.";
                    this._logger.LogError(errorMsg);
                    result.IsSuccess = false;
                    result.Message = errorMsg;
                    result.ErrorCode = ErrorCodes.ConnectorConfiguration;
                    return result;
                }

                cloudStorageConfig.TempData4 = encryptString;
                // bool.ToString yields "True" or "False", so both flags get the same capitalized
                // text taken from the connector-enabled state.
                cloudStorageConfig.WriteEnabled = cloudStorageConfig.ReadEnabled = this._accountsService.IsStorageZoneConnectorEnabled().ToString();

                // This save has no error code set, unlike the two key failures above.
                if (!ConfigServiceHelpers.UpdateSharePointConfigUsingCS(cloudStorageConfig))
                {
                    var errorMsg = "Failed to save SharePoint Configuration Settings";
                    this._logger.LogError(errorMsg);
                    result.IsSuccess = false;
                    result.Message = errorMsg;
                    return result;
                }

                result.IsSuccess = true;
            }
            else
            {
                this._logger.LogDebug("ConfigureSharePoint - SharePoint already configured.");
                result.IsSuccess = true;
                return result;
            }

            _logger.LogDebug("ConfigureSharePoint Exit");
            return result;
        }

        /// <summary>
        /// Checks the check-in/check-out service account against the named domain. Empty parts are
        /// refused without contacting the domain, and any exception from the domain lookup is
        /// logged and treated as invalid credentials.
        /// </summary>
        private bool ValidateCicoServiceAccount(string domain, string userName, string password)
        {
            if (string.IsNullOrEmpty(domain) || string.IsNullOrEmpty(userName) || string.IsNullOrEmpty(password))
            {
                this._logger.LogError("ValidateCicoServiceAccount - Invalid parameter/s");
                return false;
            }

            try
            {
                // The context is disposed after a single ValidateCredentials call, so nothing
                // stays bound to the domain.
                using (var principalContext = new PrincipalContext(ContextType.Domain, domain))
                {
                    return principalContext.ValidateCredentials(userName, password);
                }
            }
            catch (Exception e)
            {
                this._logger.LogError(e, "ValidateCicoServiceAccount - Exception");
                return false;
            }
        }

        /// <summary>
        /// Writes the check-in/check-out settings into the given CIFS config object without saving
        /// it. The caller persists the object. With the feature on, it stores the domain, the user
        /// and the password encrypted with the passphrase. The change time is updated whenever the
        /// stored account changes or the feature is switched on or off.
        /// </summary>
        private BaseActionResult AddCicoConfig(string passPhrase, CIFSConfig cifsConfig, bool enableCicoForCifs, string serviceAccountDomain, string serviceAccountUserName, string serviceAccountPassword)
        {
            var result = new BaseActionResult();
            if (string.IsNullOrEmpty(passPhrase) || cifsConfig == null)
            {
                this._logger.LogError("AddCicoConfig - Invalid Parameter/s");
                result.IsSuccess = false;
                return result;
            }

            try
            {
                // Both sides are bool.ToString text, so a stored "True" against a request of false
                // gives isDirty true.
                var isDirty = cifsConfig.CICOforCIFSenabled != enableCicoForCifs.ToString();

                cifsConfig.CICOforCIFSenabled = enableCicoForCifs.ToString();

                if (enableCicoForCifs)
                {
                    // The password is encrypted before any comparison, because the config keeps
                    // only the encrypted form in TempData4.
                    var encryptedPassword = OnPremise.EncryptKeyAES(serviceAccountPassword, passPhrase, true);
                    if (string.IsNullOrEmpty(encryptedPassword))
                    {
                        this._logger.LogError("AddCicoConfig - Encrypted Password is null or empty");
                        result.IsSuccess = false;
                        result.Message = "Could not encrypt service account credentials";
                        return result;
                    }

                    // Any difference in domain, user name or encrypted password counts as a
                    // changed account and refreshes the change time.
                    if (serviceAccountDomain != cifsConfig.ServiceAccountDomain ||
                        serviceAccountUserName != cifsConfig.ServiceAccountUserName ||
                        encryptedPassword != cifsConfig.TempData4)
                    {
                        cifsConfig.CICOConfigChangeTime = DateTime.UtcNow.ToString();
                    }

                    cifsConfig.ServiceAccountDomain = serviceAccountDomain;
                    cifsConfig.ServiceAccountUserName = serviceAccountUserName;
                    cifsConfig.TempData4 = encryptedPassword;
                }
                else if (isDirty)
                {
                    cifsConfig.CICOConfigChangeTime = DateTime.UtcNow.ToString();
                }
            }
            catch (Exception e)
            {
                this._logger.LogError(e, "AddCicoConfig - Could not configure Check-In Check-Out for CIFS.");
                result.IsSuccess = false;
                result.Message = "Could not configure Check-In Check-Out for CIFS";
                return result;
            }
            result.IsSuccess = true;
            return result;
        }

        /// <summary>
        /// Builds a new CIFS config holding a fresh encryption key encrypted with the passphrase in
        /// TempData3. It is used only when no CIFS key exists yet. Nothing is saved here:
        /// ConfigureCIFS adds the account settings and saves the result.
        /// </summary>
        private PrepareCifsConfigResult PrepareCifsConfig(string passPhrase)
        {
            var result = new PrepareCifsConfigResult();
            if (string.IsNullOrEmpty(passPhrase))
            {
                this._logger.LogError("PrepareCifsConfig - Null or empty passphrase passed");
                result.IsSuccess = false;
                result.Config = null;
                return result;
            }

            var cifsConfig = new CIFSConfig();
            var encryptKey = OnPremise.CreateEncryptionKey();
            if (string.IsNullOrEmpty(encryptKey))
            {
                this._logger.LogError("PrepareCifsConfig - Failed to create CIFS encryption key");
                result.IsSuccess = false;
                result.Message = "Failed to create CIFS encryption key.";
                result.Config = null;
                return result;
            }

            var encryptString = OnPremise.EncryptKeyAES(encryptKey, passPhrase, true);
            if (string.IsNullOrEmpty(encryptString))
            {
                this._logger.LogError("PrepareCifsConfig - Failed to encrypt CIFS encryption key.");
                result.IsSuccess = false;
                result.Message = "Failed to encrypt CIFS encryption key.";
                result.Config = null;
                return result;
            }

            cifsConfig.TempData3 = encryptString;
            // Read and write get the same "True"/"False" text from the connector-enabled state,
            // matching ConfigureSharePoint.
            cifsConfig.WriteEnabled = cifsConfig.ReadEnabled = this._accountsService.IsStorageZoneConnectorEnabled().ToString();

            result.IsSuccess = true;
            result.Config = cifsConfig;
            return result;
        }
        /// <summary>
        /// True when the network share connector is enabled in the options, or when SharePoint is
        /// enabled in the local zone config. Save uses this to decide whether to push the white and
        /// black lists.
        /// </summary>
        public bool IsConnectorsConfigured()
        {
            return _ncOptions.CurrentValue.IsEnabled || OnPremise.IsSPEnabled(ConfigServiceHelpers.ConfigServerType.LocalStorageZoneConfig);
        }

        public BaseActionResult ConfigureOwaWopiUrls(string sOwaUrl, string sExtAddress, string zoneId)
        {
            var filePreviewsConfig = new FilePreviewsConfig { owaUrl = sOwaUrl, wopiUrl = sExtAddress + "/WopiServer" };
            this._logger.LogInformation("ConfigureOwaWopiUrls: owaUrl:" + filePreviewsConfig.owaUrl + " WopiUrl:" + filePreviewsConfig.wopiUrl);
            // UpdateFrom returns a nullable result, and only an explicit true counts as saved.
            var result = V6Config.GetWritable<WopiServerOptions>().UpdateFrom(filePreviewsConfig) == true;
            if (!result)
                return ErrorActionResult("Failed to save Microsoft Office Web Apps Server Configuration Settings");
            // The third argument is the same "true" text for both entries.
            var configList = new[]
                                 {
                                        new OnPremise.ZoneStorageConfig("Wopi-Url", filePreviewsConfig.wopiUrl, "true"),
                                        new OnPremise.ZoneStorageConfig("Owa-Url", filePreviewsConfig.owaUrl, "true")
                                 };
            result = _wopiHelper.UpdateZoneMetadata(zoneId, configList);
            if (!result)
                return ErrorActionResult("Failed to save Microsoft Office Web Apps Server Configuration Settings in DB");
            return SuccessActionResult();
        }

        private string GetPrimaryCSUrl(string primaryCSInput)
        {
            string trimmedUrl = primaryCSInput.Trim();
            var sb = new StringBuilder();
            // The lowered copy is used only for the checks. The appended text keeps the user's
            // casing.
            if (trimmedUrl.ToLower().StartsWith("http://") || trimmedUrl.ToLower().StartsWith("https://"))
                sb.Append(trimmedUrl);
            else
                sb.AppendFormat("http://{0}", trimmedUrl);

            if (!trimmedUrl.ToLower().EndsWith("/configservice") && !trimmedUrl.ToLower().EndsWith("/configservice/"))
            {
                // Avoids a double slash when the input already ends in one.
                if (!trimmedUrl.ToLower().EndsWith("/"))
                    sb.Append("/configservice/");
                else
                    sb.Append("configservice/");
            }

            string csPath = sb.ToString();
            _logger.LogDebug($"GetPrimaryCSUrl -- Entered Url({trimmedUrl}) Formatted Url({csPath})");
            return csPath;
        }

        /// <summary>
        /// Asks the configuration server, or the given primary URL, for the full zone config using
        /// the passphrase, and treats a non-null reply as success. A thrown "UpdatePassphrase"
        /// message means the passphrase does not match the zone, and "Not Configured" means the
        /// zone is not set up. Any other exception or a null reply falls through to a general
        /// error.
        /// </summary>
        private BaseActionResult UpdatePassHandler(string passPhrase, string PrimaryCS = null)
        {
            this._logger.LogDebug("UpdatePassHandler Enter");
            string errorMessage;
            try
            {
                if (ConfigServiceHelpers.GetAllConfigfromCS(ConfigServiceHelpers.ConfigServerType.LocalStorageZoneConfig, true, passPhrase, PrimaryCS) != null)
                    return SuccessActionResult();
            }
            catch (Exception ex)
            {
                this._logger.LogError(ex, "UpdatePassHandler Exception}");
                //Update of Passphrase in Primary Zone DB not completed
                if (ex.Message == "UpdatePassphrase")
                    return ErrorActionResult("The Passphrase you entered does not match the one configured for this zone. Try again.");
                if (ex.Message == "Not Configured")
                    return ErrorActionResult("SZ is not configured");
            }

            this._logger.LogDebug("UpdatePassHandler Exit");
            // Without a primary URL the failure is reported as a passphrase save error. With one
            // it is reported as an unreachable primary, because joining depends on reaching it.
            errorMessage = string.IsNullOrEmpty(PrimaryCS) ? "Error Saving Passphrase" : "Unable to reach the Primary Zone Controller, Please check the Configuration Address and Passphrase";
            return ErrorActionResult(errorMessage);
        }

        /// <summary>
        /// Checks, before a join, that the keys file in the shared storage belongs to the zone
        /// being joined and that the passphrase is correct. The "testNew" entry is decrypted with
        /// the passphrase and must equal the zone id derived from the zone name. On success the raw
        /// test key is returned so Save can keep it.
        /// </summary>
        private JoinUsingSCKeysValidationResult ValidateJoinUsingSCKeys(string passPhrase, string zoneName, bool multiTenant, string storageLoc, string zoneId, string storageLocationType)
        {
            _logger.LogDebug("ValidateJoinUsingSCKeys Enter");
            var result = new JoinUsingSCKeysValidationResult();

            // Runs before the file is read, and a false result stops the join with a general
            // message.
            if (!OnPremise.CheckKeysForUpdate(zoneId, passPhrase, storageLoc))
            {
                this._logger.LogError("Could not update CheckKeysForUpdate");
                result.Message = "Could not update the configuration";
                result.IsSuccess = false;
                return result;
            }

            this._logger.LogDebug("Joining an existing zone " + zoneName);
            this._logger.LogDebug("Check of keys file for an existing zone " + zoneName);
            // An empty value usually means the location cannot be reached or holds no keys file,
            // so the message points at the location.
            result.TestKey = OnPremise.ReadKeyFromFile("testNew", storageLoc, SCKeysFileName, false);
            if (string.IsNullOrEmpty(result.TestKey))
            {
                this._logger.LogError("Problem reading file from " + storageLoc);
                result.Message = $"Problem reading file from {storageLocationType} Location. Check if {storageLocationType} Location is correct.";
                result.IsSuccess = false;
                return result;
            }

            // A wrong passphrase gives a different plaintext than the zone id, so this one
            // comparison checks both the passphrase and that the file belongs to the zone.
            if (OnPremise.DecryptKeyAES(result.TestKey, passPhrase, true) != OnPremise.GetZoneIdFromZoneName(zoneName, multiTenant))
            {
                this._logger.LogError("SCKeys file is corrupted. Zone registration failed");
                result.Message = "The Passphrase entered does not match the zone Passphrase. All the StorageZones Controllers in a zone should have the same Passphrase";
                result.IsSuccess = false;
                return result;
            }

            _logger.LogDebug("ValidateJoinUsingSCKeys Exit");
            result.IsSuccess = true;
            return result;
        }

        /// <summary>
        /// Reconnects the storage share only when the user name, the location or a newly typed
        /// password differs from the saved state. Then it proves write and delete access with a
        /// temporary file. On success it returns the user, the password and the password encrypted
        /// with the passphrase, or three empty strings for a share with no credentials. When
        /// nothing differs, no share work is done and those three result fields stay unset.
        /// </summary>
        private StorageParamsValidationResult ValidateStorageParams(string storageLoc, string storageLocFromState,
            string storageUserName, string storagePassword, string storageUserNameFromState, string storagePasswordFromState, string passPhrase, string storageLocationType)
        {
            _logger.LogDebug("ValidateStorageParams Enter");

            var result = new StorageParamsValidationResult();
            // Guid format "n" gives 32 hex digits without hyphens, so each check uses its own file
            // name next to the storage files.
            var filePath = $"{storageLoc}\\{Guid.NewGuid():n}_SFTest.txt";

            // An empty password in the request counts as "keep the saved one" and is not a change
            // by itself.
            if (storageUserName != storageUserNameFromState || (
                !string.IsNullOrEmpty(storagePassword) && storagePassword != storagePasswordFromState)
                || storageLoc != storageLocFromState)
            {
                // disconnect the current remote reservation
                var response = ConnectToStorage.disconnectFromShare(storageLoc);
                // A failed disconnect is only logged, because there may have been no earlier
                // connection to drop.
                if (!string.IsNullOrEmpty(response))
                    this._logger.LogWarning($"Failed to disconnect from share {storageLoc}. Reason: {response}. Ignoring");

                if (!string.IsNullOrEmpty(storageUserName))
                {
                    response = ConnectToStorage.connectToShare(storageLoc, storageUserName, storagePassword);
                    if (!string.IsNullOrEmpty(response))
                    {
                        this._logger.LogError($"Failed to connect to share {storageLoc} with user {storageUserName}. Reason: {response}");
                        result.Message = response + ". Check " + storageLocationType + " Configuration.";

                        //Reconnecting to earlier credentials
                        response = ConnectToStorage.connectToShare(storageLoc, storageUserNameFromState, storagePasswordFromState);
                        if (!string.IsNullOrEmpty(response))
                        {
                            this._logger.LogError($"Failed to connect to share {storageLoc} with user {storageUserName}. Reason: {response}");
                        }
                        result.IsSuccess = false;
                        return result;
                    }

                    var validationResult = ValidateStorageLocation(filePath, storageLocationType);
                    if (!validationResult.IsSuccess)
                    {
                        result.Message = validationResult.Message;
                        result.IsSuccess = false;
                        return result;
                    }

                    // Checked only after the share test, because the passphrase is needed only to
                    // encrypt the new password.
                    if (string.IsNullOrEmpty(passPhrase))
                    {
                        this._logger.LogError("Passphrase is empty");
                        result.Message = "Passphrase cannot be empty";
                        result.IsSuccess = false;
                        return result;
                    }

                    result.StorageUserName = storageUserName;
                    result.StoragePassword = storagePassword;
                    // This encrypted password is what Save stores in the zone config as
                    // StorageTempData.
                    result.StorageTempData = OnPremise.EncryptKeyAES(storagePassword, passPhrase, true);
                }
                else
                {
                    // A share with no user name runs under the service's own identity, so only the
                    // write and delete test is done.
                    var validationResult = ValidateStorageLocation(filePath, storageLocationType);
                    if (!validationResult.IsSuccess)
                    {
                        result.Message = validationResult.Message;
                        result.IsSuccess = false;
                        return result;
                    }

                    result.StorageUserName = string.Empty;
                    result.StoragePassword = string.Empty;
                    result.StorageTempData = string.Empty;
                }
            }

            _logger.LogDebug("ValidateStorageParams Exit");
            result.IsSuccess = true;
            return result;
        }

        /// <summary>
        /// A failed write is only logged, and the caller gets no signal.
        /// </summary>
        public void SetConfigValues(string keyName, string value, string storageLocation, string fileName)
        {
            if (!OnPremise.StoreKeyOnDisk(keyName, value, storageLocation, fileName))
            {
                this._logger.LogError($"Could not set the configuration file: {fileName} - Key: {keyName}.");
            }
        }

        /// <summary>
        /// Rewrites the controller and queue server bindings only when the host name changed and
        /// the storage controller is enabled. The queue binding is not tried if the controller
        /// binding fails.
        /// </summary>
        private BaseActionResult AddBindings(string hostnameSaved, string hostName,
            string extAddressFromState, string storageCenterIdFromState, string qSdkAddressFromState, bool isStorageCenterEnabled)
        {
            if ((string.Compare(hostnameSaved, hostName) != 0) & (isStorageCenterEnabled))
            {
                if (!ConfigServiceHelpers.UpdateStorageCenterBindingUsingCS(hostName, storageCenterIdFromState, extAddressFromState))
                {
                    return ErrorActionResult("Failed to save StorageCenter Binding");
                }
                if (!ConfigServiceHelpers.UpdateQueueServerBindingUsingCS(hostName, storageCenterIdFromState, extAddressFromState, qSdkAddressFromState))
                {
                    return ErrorActionResult("Failed to save QueueServer Binding");
                }
            }
            return SuccessActionResult();
        }

        /// <summary>
        /// Only the primary controller, or a controller creating a new zone, manages the shared
        /// queues. It creates the queue when the feature is on and deletes it when off. The single
        /// | operator evaluates IsPrimaryConfigServer even when createZone is true.
        /// </summary>
        private void ConfigureQueue(bool createZone, bool createQueue, string queueName)
        {
            if (IsPrimaryConfigServer() | createZone)
            {
                if (createQueue)
                    QueueSvcHelpers.sendQSvcRequest("createQueue", queueName, null, "upload", "upload", 0);
                else
                    QueueSvcHelpers.sendQSvcRequest("deleteQueue", queueName, null);
            }
        }

        /// <summary>
        /// Checks the request in a fixed order and returns the first failure, so the user sees one
        /// message at a time. The storage location, credential and bucket or container checks apply
        /// only when the storage controller is enabled. The last check tests live connectivity to
        /// the OWA server when OWA/WOPI previews are requested.
        /// </summary>
        private BaseActionResult ValidateParams(ParamsValidationContext context, string zoneName, string storageLoc,
            string storageUserName, string storagePassword, string primaryCS, AzureInfo azureInfo, S3Info s3Info)
        {
            // A zone with neither the storage controller nor any connector enabled would run no
            // service and is refused first.
            bool isSPorCIFSEnabled = context.IsCifsEnabled || context.IsSPEnabled;
            if (!context.IsStorageCenterEnabled && !isSPorCIFSEnabled)
            {
                return ErrorActionResult("A Zone must have atleast one service enabled");
            }
            if (context.CreateZone && string.IsNullOrEmpty(zoneName))
            {
                return ErrorActionResult("Zone name cannot be empty");
            }
            if (string.IsNullOrEmpty(context.Hostname))
            {
                return ErrorActionResult("Hostname cannot be empty");
            }
            if (string.IsNullOrEmpty(context.ExtAddress))
            {
                return ErrorActionResult("External Address cannot be empty");
            }
            if (string.IsNullOrEmpty(context.QSdkAddress))
            {
                return ErrorActionResult("QueueSDK Address cannot be empty");
            }
            // The same storage location field is the network share path for the Network provider
            // and the shared cache working directory for Azure or S3, so three messages name it by
            // provider.
            if (context.IsStorageCenterEnabled && !context.IsAzureEnabled && !context.IsS3Enabled && string.IsNullOrEmpty(storageLoc))
            {
                return ErrorActionResult("Network Share Location cannot be empty");
            }
            if (context.IsStorageCenterEnabled && context.IsAzureEnabled && string.IsNullOrEmpty(storageLoc))
            {
                return ErrorActionResult("Azure Working Directory is empty");
            }
            if (context.IsStorageCenterEnabled && context.IsS3Enabled && string.IsNullOrEmpty(storageLoc))
            {
                return ErrorActionResult("S3 Working Directory is empty");
            }
            if (context.IsStorageCenterEnabled && context.IsAzureEnabled)
            {
                if (string.IsNullOrEmpty(azureInfo.AccountName) || string.IsNullOrEmpty(azureInfo.SecretKey))
                {
                    return ErrorActionResult("Required Azure credentials are missing");
                }
                if (string.IsNullOrEmpty(azureInfo.ContainerName))
                {
                    return ErrorActionResult("Azure container name is missing");
                }
            }
            if (context.IsStorageCenterEnabled && context.IsS3Enabled)
            {
                if (string.IsNullOrEmpty(s3Info.AccessKey) || string.IsNullOrEmpty(s3Info.SecretKey))
                {
                    return ErrorActionResult("Required S3 credentials are missing");
                }
                if (string.IsNullOrEmpty(s3Info.BucketName))
                {
                    return ErrorActionResult("S3 bucket name is missing");
                }
            }
            // A password without a user name cannot be used to connect to a share, so that pairing
            // is refused.
            if (context.IsStorageCenterEnabled && string.IsNullOrEmpty(storageUserName) && !string.IsNullOrEmpty(storagePassword))
            {
                string failureMsg = context.IsAzureEnabled || context.IsS3Enabled ? "Shared Cache Username cannot be empty if Shared Cache Password is not empty" : "Network Share Username cannot be empty if Network Share Password is not empty";
                return ErrorActionResult(failureMsg);
            }
            if (context.IsStorageCenterEnabled && context.IsAzureEnabled)
            {
                if (string.IsNullOrEmpty(azureInfo.AccountName) || string.IsNullOrEmpty(azureInfo.SecretKey))
                {
                    return ErrorActionResult("Required Windows Azure credentials are missing");
                }
            }
            if (context.IsStorageCenterEnabled && context.IsAzureEnabled && string.IsNullOrEmpty(azureInfo.ContainerName))
            {
                return ErrorActionResult("Please validate Windows Azure credentials");
            }
            if (context.IsStorageCenterEnabled && context.IsS3Enabled)
            {
                if (string.IsNullOrEmpty(s3Info.AccessKey))
                {
                    return ErrorActionResult("Required Amazon S3 access key is missing");
                }
                if (string.IsNullOrEmpty(s3Info.SecretKey))
                {
                    return ErrorActionResult("Required Amazon S3 secret key is missing");
                }
            }
            if (context.IsStorageCenterEnabled && context.IsS3Enabled && string.IsNullOrEmpty(s3Info.BucketName))
            {
                return ErrorActionResult("Please validate Amazon S3 credentials");
            }
            // For a new zone Save fills this from the local config service URL, so it is empty
            // only when that value is empty too.
            if (string.IsNullOrEmpty(primaryCS))
            {
                return ErrorActionResult("Primary Configuration Server cannot be empty");
            }
            if (isSPorCIFSEnabled && string.IsNullOrEmpty(context.WhiteList))
            {
                return ErrorActionResult("Whitelist cannot be empty.");
            }
            if (context.OwaWopi && context.IsFilePreviewingEnabled)
            {
                var responseMessage = string.Empty;
                // An empty OWA URL skips the connectivity call and returns the still-empty
                // responseMessage as the error.
                if (!string.IsNullOrEmpty(context.OwaUrl) && WopiHelper.CheckOfficeOnlineConnectivity(context.OwaUrl, ref responseMessage))
                {
                    return SuccessActionResult();
                }
                return ErrorActionResult(responseMessage);
            }
            return SuccessActionResult();
        }

        /// <summary>
        /// Applies one full admin save. It normalizes the input, and for a join it pulls the zone's
        /// settings from the primary. After validation it checks cloud credentials and the storage
        /// share. A known controller id takes the update path, otherwise a zone is created or
        /// joined. It then writes bindings, feature flags, cloud uploader settings, queues,
        /// connector lists and the encryption setting, and returns the saved values in a
        /// SaveResult. Each step can end the save early, and steps already done stay in place.
        /// </summary>
        public BaseActionResult Save(SaveConfigContext context)
        {
            // Cloud providers use the location as a shared cache, and the label is reused in user
            // messages about that location.
            string storageLocationType = (context.IsAzureEnabled || context.IsS3Enabled) ? "Shared Cache" : "Network Share";
            var passphrase = context.Passphrase;
            // These context strings are trimmed, so each must be non-null or the save throws
            // before any validation.
            var zoneName = context.ZoneName.Trim();
            var extAddressSaved = context.ExtAddressSaved;
            var extAddress = OnPremise.NormalizeSecureUrl(context.ExtAddress.Trim().TrimEnd('/'));
            var hostnameSaved = context.HostNameSaved;
            var hostname = context.HostName.Trim();
            var storageLoc = context.StorageLocation.Trim().TrimEnd('\\');
            var storageUserName = context.StorageUserName.Trim();
            var storagePassword = context.StoragePassword;
            // Settings of a provider that is not selected are blanked, so validation and the saved
            // cloud config never pick up stale values.
            var azureAccountName = context.IsAzureEnabled ? context.AzureAccountName.Trim() : string.Empty;
            var azureSecretKey = context.IsAzureEnabled ? context.AzureSecretKey : string.Empty;
            var azureContainerName = context.IsAzureEnabled ? context.AzureContainerName : string.Empty;
            var s3AccessKey = context.IsS3Enabled ? context.S3AccessKey : string.Empty;
            var s3SecretKey = context.IsS3Enabled ? context.S3SecretKey : string.Empty;
            var s3BucketName = context.IsS3Enabled ? context.S3BucketName : string.Empty;
            var whiteList = context.WhiteList;
            var blackList = context.BlackList;
            var isStorageCenterEnabled = context.IsStorageCenterEnabled;
            var isSPEnabled = context.IsSPEnabled;
            var isCifsEnabled = context.IsCifsEnabled;
            var storageLocationSaved = context.StorageLocationSaved;
            var primaryCSSaved = context.PrimaryCSSaved;
            var storageCenterIdSaved = context.StorageCenterIdSaved;
            var owaUrlSaved = context.OwaUrlSaved;
            var szcp = context.StorageCenterConfig;
            var isMultiTenant = context.IsMultiTenant;

            // Holds the zone config fetched from the primary during a join or a primary change.
            StorageZoneConfig cs = null;
            var locationChanged = false;

            // Filled by ref through UpdatePassphrase, ConfigureSCKeys or HandleFeaturesSelection,
            // and written to the keys file later. metaEncryptedKey stays empty unless
            // UpdatePassphrase found an existing metadata key.
            var encryptedKey = string.Empty;
            var encryptionSetting = string.Empty;
            var metaEncryptedKey = string.Empty;
            var encryptedTestKey = string.Empty;
            var testKey = string.Empty;

            var storageUserNameSaved = context.StorageUserNameSaved;
            var storagePasswordSaved = context.StoragePasswordSaved;

            // The strength rule is applied only when a new passphrase starts a zone. A changed
            // passphrase is checked inside UpdatePassphrase.
            if (context.CreateZone || context.IsJoin)
            {
                if (!this._configServiceUtility.ValidatePassphraseForMinRequirement(passphrase))
                {
                    return ErrorActionResult("Passphrases must be at least 8 characters and include at least 1 upper case letter, 1 lower case letter, 1 number, and 1 special character.");
                }
            }
            // Every path except creating a zone needs the primary controller's address.
            if (!context.CreateZone && string.IsNullOrEmpty(context.PrimaryCS.Trim()))
            {
                return ErrorActionResult("Primary Zone Controller cannot be empty");
            }

            // Each enabled integration needs its URL, but the URL is not contacted here. Live ICAP
            // checks are separate methods.
            if (context.EnableDlp && string.IsNullOrEmpty(context.IcapDlpUrl))
            {
                return ErrorActionResult("Please specify a valid ICAP URL for DLP integration.");
            }

            if (context.EnableAV && string.IsNullOrEmpty(context.IcapAVUrl))
            {
                return ErrorActionResult("Please specify a valid ICAP URL for Antivirus integration.");
            }

            if (context.EnableOnPremPreviews && string.IsNullOrEmpty(context.OwaUrl))
            {
                return ErrorActionResult("Please specify a valid Office Online (formerly known as Office Web Apps) URL for file previews or editing.");
            }

            // The domain is contacted only when CIFS and check-in/check-out are both on.
            if (isCifsEnabled && context.EnableCicoForCifs && !ValidateCicoServiceAccount(context.ServiceAccountDomain, context.ServiceAccountUserName, context.ServiceAccountPassword))
            {
                return ErrorActionResult("Could not validate CICO for CIFS Service Account credentials");
            }

            // One writable options handle is used for the rest of Save, so all TryUpdate calls
            // below go to the same store.
            var configFile = V6Config.GetWritable<StorageCenterOptions>();

            // A new zone makes this server its own primary, so its own config service URL is used.
            // Otherwise the typed address is normalized by GetPrimaryCSUrl.
            var primaryCS = context.CreateZone ? configFile.Value.ConfigServiceUrl : this.GetPrimaryCSUrl(context.PrimaryCS);
            // Ensures exactly one trailing slash, so later string comparisons with the saved
            // primary URL are not upset by a missing or extra slash.
            primaryCS = primaryCS.TrimEnd('/') + "/";

            if (szcp == null)
            {
                szcp = new StorageCenterConfig();
            }

            // On a join the zone's own settings replace what was typed: storage location,
            // credentials and enabled services all come from the primary's config, decrypted with
            // the given passphrase.
            if (context.IsJoin)
            {
                cs = ConfigServiceHelpers.GetAllConfigfromCS(ConfigServiceHelpers.ConfigServerType.LocalStorageZoneConfig, true, passphrase, primaryCS);
                if (cs == null)
                {
                    return ErrorActionResult(
                        "Unable to get the config settings from the Primary Zone Controller. Please check the Primary Zone Controller Address (" +
                        primaryCS + ") and Passphrase");
                }

                bool czIsMultitenant = false;
                // An unparsable value is taken as single tenant, since TryParse leaves false.
                bool.TryParse(cs.ZoneConfig.IsMultiTenant, out czIsMultitenant);
                // Tenancy is fixed at install time, so a mismatch cannot be solved by
                // configuration and the join stops.
                if (MeldaRix.Libraries.StorageCenter.Configuration.IsMultiTenant != czIsMultitenant)
                {
                    string tenantMismatchMessage = czIsMultitenant ? "Unable to join zone; the Primary Zone Controller is multitenant, but this Secondary Zone Controller is not. Please reinstall this Zone Controller as multitenant, or join a single tenant zone" :
                        "Unable to join zone; the Primary Zone Controller is single tenant, but this Secondary Zone Controller is not. Please reinstall this Zone Controller as single tenant, or join a multitenant zone";
                    return ErrorActionResult(tenantMismatchMessage);
                }

                storageLoc = cs.ZoneConfig.StorageLocation;
                storageUserName = cs.ZoneConfig.StorageUserName;
                // Without stored encrypted data the typed password is kept.
                if (!string.IsNullOrEmpty(cs.ZoneConfig.StorageTempData))
                    storagePassword = OnPremise.DecryptKeyAES(cs.ZoneConfig.StorageTempData, passphrase, true);
                isStorageCenterEnabled = cs.ZoneConfig.StorageCenterEnabled.ToLower() == "true";
                isSPEnabled = cs.ZoneConfig.SPEnabled.ToLower() == "true";
                isCifsEnabled = cs.ZoneConfig.CIFSEnabled.ToLower() == "true";
            }

            // Built after the join override, so validation sees the zone's service flags and
            // location, not the typed ones.
            var paramsValidationContext = new ParamsValidationContext
            {
                IsStorageCenterEnabled = isStorageCenterEnabled,
                IsAzureEnabled = context.IsAzureEnabled,
                IsS3Enabled = context.IsS3Enabled,
                IsCifsEnabled = isCifsEnabled,
                IsSPEnabled = isSPEnabled,
                IsFilePreviewingEnabled = context.IsFilePreviewingEnabled,
                CreateZone = context.CreateZone,
                Hostname = hostname,
                ExtAddress = extAddress,
                QSdkAddress = context.QSdkAddress,
                WhiteList = context.WhiteList,
                OwaWopi = context.OwaWopi,
                OwaUrl = context.OwaUrl
            };

            var azureInfo = new AzureInfo
            {
                AccountName = azureAccountName,
                SecretKey = azureSecretKey,
                ContainerName = azureContainerName
            };

            var s3Info = new S3Info
            {
                AccessKey = s3AccessKey,
                SecretKey = s3SecretKey,
                BucketName = s3BucketName
            };
            var paramsValidationResult = ValidateParams(paramsValidationContext, zoneName, storageLoc, storageUserName, storagePassword, primaryCS, azureInfo, s3Info);
            if (!paramsValidationResult.IsSuccess)
            {
                return paramsValidationResult;
            }

            // The cloud lists are fetched again here, because a credential check done earlier in
            // the UI could be out of date. The chosen container or bucket must be among the names
            // returned.
            if (isStorageCenterEnabled)
            {
                if (context.IsAzureEnabled)
                {
                    var containersValidationResult = GetAzureContainerList(azureAccountName, azureSecretKey);
                    if (!containersValidationResult.IsSuccess || !containersValidationResult.ContainerNames.Contains(azureContainerName))
                    {
                        return ErrorActionResult("Please validate Windows Azure credentials", errorCode: ErrorCodes.WindowsAzureCredentialsValidation);
                    }
                }

                if (context.IsS3Enabled)
                {
                    var bucketsValidationResult = GetS3BucketList(s3AccessKey, s3SecretKey);
                    if (!bucketsValidationResult.IsSuccess || !bucketsValidationResult.BucketNames.Contains(s3BucketName))
                    {
                        return ErrorActionResult("Please validate Amazon S3 credentials", errorCode: ErrorCodes.AmazonS3CredentialsValidation);
                    }
                }

                // A controller that already has an id and is not changing its passphrase uses the
                // passphrase stored in the registry, so a typed value cannot replace it here.
                if (!string.IsNullOrEmpty(V6Config.Get<StorageCenterOptions>().StorageCenterId) && !context.ChangePassphrase)
                {
                    passphrase = OnPremise.GetPassPhraseFromRegistry();
                }

                // The password saved in the context is passed as the "from state" value, so an
                // empty typed password counts as unchanged.
                var storageParams = ValidateStorageParams(storageLoc, storageLocationSaved, storageUserName, storagePassword, context.StorageUserNameSaved, context.StoragePasswordSaved, passphrase, storageLocationType);
                if (!storageParams.IsSuccess)
                {
                    return storageParams;
                }

                // These become the SaveResult values, so the next save compares against them.
                storageUserNameSaved = storageParams.StorageUserName;
                storagePasswordSaved = storageParams.StoragePassword;

                szcp.StorageTempData = storageParams.StorageTempData;
                szcp.StorageUserName = storageParams.StorageUserName;

                // locationChanged later triggers creation of the storage folders in the new
                // location.
                if (storageLoc != storageLocationSaved) { locationChanged = true; storageLocationSaved = storageLoc; szcp.StorageLocation = storageLoc; }
            }

            // Connectors are refused when IIS lacks both supported authentication modules.
            if (isCifsEnabled || isSPEnabled)
            {
                if (!ValidateIISAuth())
                {
                    string failureMsg = "StorageZone Connectors requires Windows Authentication or Basic Authentication components for IIS. Please install these components and try again.";
                    return ErrorActionResult(failureMsg);
                }
            }

            // A new primary address is accepted only after the config can be read from it with the
            // passphrase. Only then is the address stored.
            if (!context.CreateZone && (primaryCS != primaryCSSaved))
            {
                cs = ConfigServiceHelpers.GetAllConfigfromCS(ConfigServiceHelpers.ConfigServerType.LocalStorageZoneConfig, true, passphrase, primaryCS);
                if (cs == null)
                {
                    return ErrorActionResult("Unable to get config settings from the Primary Zone Controller, Please check the Configuration Address( " + primaryCS + " ) and Passphrase");
                }

                if (!configFile.TryUpdate(x => x.SetPrimaryConfigServiceUrl(primaryCS)))
                {
                    return ErrorActionResult("Error saving Primary Zone Controller details to registry");
                }
                primaryCSSaved = primaryCS;
            }

            // A saved controller id means this server is already registered, so the request is an
            // update. Without one, the else branch creates or joins a zone.
            if (!string.IsNullOrEmpty(storageCenterIdSaved))
            {
                // The zone name cannot be changed on an update, so the saved name is used.
                zoneName = context.ZoneNameSaved;
                var secretsReencrypted = false;
                if (OnPremise.IsStorageCenterConfigured())
                {
                    // Records that UpdatePassphrase re-encrypts the stored secrets, so the later
                    // passphrase block does not encrypt them a second time.
                    secretsReencrypted = context.ChangePassphrase;
                    var updatePassPhraseHandler = UpdatePassphrase(szcp, storageLoc, passphrase, context.PassphraseSaved,
                        context.ChangePassphrase, storageLocationType, context.ZoneIdSaved, ref testKey, ref encryptedTestKey, ref encryptedKey,
                        ref metaEncryptedKey, ref encryptionSetting);

                    if (!updatePassPhraseHandler.IsSuccess)
                    {
                        return updatePassPhraseHandler;
                    }
                }
                // && binds tighter than ||, so the controller record is updated when it is both
                // enabled and configured, or when the external address changed.
                if (OnPremise.IsStorageCenterEnabled() && OnPremise.IsStorageCenterConfigured() || OnPremise.IsExternalAddressChanged(extAddressSaved, extAddress))
                {
                    this._logger.LogDebug("Updating existing StorageZones Controller");
                    if (!OnPremise.UpdateStorageCenter(storageCenterIdSaved, context.ZoneIdSaved, extAddress, hostname))
                    {
                        return ErrorActionResult(OnPremise.lastErrorMsg, "Failed to update StorageZones Controller");
                    }
                    if (context.ChangePassphrase && OnPremise.IsStorageCenterConfigured())
                    {
                        // The new keys are written to the keys file only after the configuration
                        // server accepts the change. A rejected passphrase leaves the file as it
                        // was.
                        var updatePassPhraseHandler = UpdatePassHandler(context.PassphraseSaved);
                        if (updatePassPhraseHandler.IsSuccess)
                        {
                            // The calls stop at the first failed write, so a failure can leave
                            // some entries in the new form and others in the old.
                            if (!OnPremise.StoreKeyOnDisk("SCData1", encryptedKey, storageLoc, SCKeysFileName)
                                || !OnPremise.StoreKeyOnDisk("testNew", encryptedTestKey, storageLoc, SCKeysFileName)
                                || !OnPremise.StoreKeyOnDisk("SCData5", encryptionSetting, storageLoc, SCKeysFileName)
                                || !OnPremise.StoreKeyOnDisk("SCData4", metaEncryptedKey, storageLoc, SCKeysFileName)
                                )
                            {
                                return ErrorActionResult("Could not modify the configuration file: 'SCKeys.txt'.");
                            }
                        }
                        else
                        {
                            return updatePassPhraseHandler;
                        }
                    }
                }

                // This block also runs when a controller id was saved but a zone is being created.
                // Every run checks with the configuration server before the protected passphrase
                // is stored.
                if (context.ChangePassphrase || context.CreateZone)
                {
                    if (!string.IsNullOrEmpty(passphrase))
                    {
                        var updatePassPhraseHandler = UpdatePassHandler(context.PassphraseSaved);
                        if (updatePassPhraseHandler.IsSuccess)
                        {
                            try
                            {
                                // The protected form is stored in TempData1. If protection or
                                // storing throws, the exception is logged and Save goes on.
                                var encryptedPassPhrase = passphrase.ProtectBase64();
                                if (!configFile.TryUpdate(x => x.SetTempData1(encryptedPassPhrase)))
                                {
                                    return ErrorActionResult("Failed to save Passphrase");
                                }
                                // szcp was replaced with a new instance near the start of Save
                                // when it was null; UpdatePassphrase may already have re-encrypted it.
                                if (szcp != null && !secretsReencrypted)
                                {
                                    // Each secret is decrypted with the old passphrase and
                                    // encrypted with the new one. An empty field is skipped.
                                    if (!String.IsNullOrEmpty(szcp.TempData2))
                                    {
                                        var decryptString = OnPremise.DecryptKeyAES(szcp.TempData2, context.PassphraseSaved, true);
                                        szcp.TempData2 = OnPremise.EncryptKeyAES(decryptString, passphrase, true);
                                    }

                                    if (!String.IsNullOrEmpty(szcp.StorageTempData))
                                    {
                                        var decryptString = OnPremise.DecryptKeyAES(szcp.StorageTempData, context.PassphraseSaved, true);
                                        szcp.StorageTempData = OnPremise.EncryptKeyAES(decryptString, passphrase, true);
                                    }

                                }
                            }
                            catch (Exception e)
                            {
                                this._logger.LogError(e, "Problem Encrypting the data");
                            }
                        }
                        else
                        {
                            return updatePassPhraseHandler;
                        }
                    }
                }

                var zoneId = V6Config.Get<StorageCenterOptions>().ZoneId;
                // Reloaded after any passphrase change so that the feature handling below encrypts
                // with the stored value.
                passphrase = OnPremise.GetPassPhraseFromRegistry();
                var serviceResult = HandleFeaturesSelection(szcp, storageLoc, passphrase, zoneName, zoneId, isCifsEnabled, isSPEnabled, context.IsEncryptionEnabled, isStorageCenterEnabled,
                    context.IsAzureEnabled, context.IsS3Enabled, context.EnableCicoForCifs, context.ServiceAccountDomain, context.ServiceAccountUserName, context.ServiceAccountPassword,
                    context.IsFilePreviewingEnabled, context.IsFileEditingEnabled, context.OwaUrl, extAddress, ref encryptedKey, ref testKey, ref metaEncryptedKey, ref encryptionSetting);

                if (!serviceResult.IsSuccess)
                {
                    return ErrorActionResult("Failed to save Feature Selection");
                }
                // The auth service URL is written on both the update and create/join paths.
                szcp.MeldaRixUrl = this._meldaRixAuthService.GetMeldaRixUrl();
            }
            else
            {
                // A new or joined controller has no stored passphrase yet, so the request must
                // supply one.
                if (string.IsNullOrEmpty(passphrase))
                {
                    return ErrorActionResult("Passphrase cannot be empty", errorCode: ErrorCodes.ZoneCreation);
                }

                // Azure takes precedence over S3 if both flags are set, and Network is the
                // fallback.
                var storageProviderType = StorageProviderType.Network;
                if (context.IsAzureEnabled)
                {
                    storageProviderType = StorageProviderType.Azure;
                }
                else if (context.IsS3Enabled)
                {
                    storageProviderType = StorageProviderType.S3;
                }

                if (context.CreateZone)
                {
                    if (isStorageCenterEnabled)
                    {
                        // The regex matches any character that Path.GetInvalidPathChars returns,
                        // so a bad location is refused before any file call.
                        var invalidPathCharactersRegex = new System.Text.RegularExpressions.Regex("[" + System.Text.RegularExpressions.Regex.Escape(new string(Path.GetInvalidPathChars())) + "]");
                        var storageKeysFilePath = Path.Combine(storageLoc, SCKeysFileName);

                        if (invalidPathCharactersRegex.IsMatch(storageKeysFilePath))
                        {
                            return ErrorActionResult("Can not create a new storage zone. The file path is invalid: '" + storageLoc + "'.", errorCode: ErrorCodes.ZoneCreation);
                        }

                        // A location that already has a keys file belongs to some zone, so
                        // creation refuses to use it.
                        if (File.Exists(storageKeysFilePath))
                        {
                            return ErrorActionResult("Can not create a new storage zone. The keys file already exists at location: '" + storageLoc + "'. Please specify another location.", errorCode: ErrorCodes.ZoneCreation);
                        }
                    }

                    this._logger.LogDebug("Creating a new zone " + zoneName);

                    // Creation and join call the same method. Creation passes false as the sixth
                    // argument, and join passes true there. szcp is filled by ref and carries the
                    // new ZoneID.
                    if (!OnPremise.CreateOrJoinZone(ref storageCenterIdSaved, zoneName, isMultiTenant, extAddress, hostname, false, false,
                        passphrase, ref szcp, isStorageCenterEnabled, storageProviderType, isCifsEnabled, isSPEnabled, context.IsFilePreviewingEnabled,
                        context.IsFileEditingEnabled))
                    {
                        return ErrorActionResult($"Failed to create zone {zoneName}: {OnPremise.lastErrorMsg}", errorCode: ErrorCodes.ZoneCreation);
                    }

                    var zoneId = szcp.ZoneID;
                    if (string.IsNullOrEmpty(zoneId))
                    {
                        return ErrorActionResult("Failed to read ZoneID from the registry.", errorCode: ErrorCodes.ZoneCreation);
                    }

                    if (isStorageCenterEnabled)
                    {
                        this._logger.LogDebug("Creating a new Encryption Key for " + zoneName);
                        // Creates and writes the keys file for the new zone.
                        var configureSCKeysResult = ConfigureSCKeys(storageLoc, passphrase, zoneName, zoneId, context.IsEncryptionEnabled, ref encryptedKey,
                        ref testKey, ref metaEncryptedKey, ref encryptionSetting);

                        if (!configureSCKeysResult.IsSuccess)
                        {
                            return configureSCKeysResult;
                        }
                    }

                    //set primary cs
                    var primaryCsUrl = configFile.Value.ConfigServiceUrl;
                    // The calls stop at the first failure. The multi-tenant flag is written only
                    // for multi-tenant zones. Single-tenant zones leave the stored value
                    // untouched.
                    if (!configFile.TryUpdate(x => x.SetIsPrimaryConfigServer(true))
                    || !configFile.TryUpdate(x => x.SetPrimaryConfigServiceUrl(primaryCsUrl))
                    || (isMultiTenant && !configFile.TryUpdate(x => x.SetIsMultitenant(true)))
                    )
                    {
                        return ErrorActionResult("Failed to save Primary Zone Controller details in the configuration.", errorCode: ErrorCodes.ZoneCreation);
                    }

                    primaryCSSaved = configFile.Value.ConfigServiceUrl;
                    szcp.MeldaRixUrl = this._meldaRixAuthService.GetMeldaRixUrl();

                    if (isStorageCenterEnabled)
                    {
                        szcp.StorageLocation = storageLoc;
                        if (!string.IsNullOrEmpty(storagePassword))
                        {
                            szcp.StorageTempData = OnPremise.EncryptKeyAES(storagePassword, passphrase, true);
                        }

                        szcp.StorageUserName = storageUserName;
                    }

                    if (isCifsEnabled)
                    {
                        // The connector keys are created right after the zone exists. The later
                        // CIFS and SharePoint steps in Save then find the keys and reuse them.
                        var configureCifsResult = ConfigureCIFS(passphrase, context.EnableCicoForCifs, context.ServiceAccountDomain, context.ServiceAccountUserName, context.ServiceAccountPassword);
                        if (!configureCifsResult.IsSuccess)
                        {
                            return configureCifsResult;
                        }
                    }

                    if (isSPEnabled)
                    {
                        var configureSharePointResult = ConfigureSharePoint(passphrase);
                        if (!configureSharePointResult.IsSuccess)
                        {
                            return configureSharePointResult;
                        }
                    }
                }
                else if (context.IsJoin)
                {
                    // Passing the primary URL sends the check to the zone being joined rather than
                    // to the local config service.
                    var updatePassPhraseHandler = UpdatePassHandler(context.PassphraseSaved, primaryCS);
                    if (!updatePassPhraseHandler.IsSuccess)
                    {
                        return updatePassPhraseHandler;
                    }
                    zoneName = context.ZoneNameSelected;
                    // The zone id is derived from the chosen zone name and tenancy.
                    // ValidateJoinUsingSCKeys compares the keys file against this same derivation.
                    var zoneId = OnPremise.GetZoneIdFromZoneName(zoneName, isMultiTenant);
                    // A joining controller is always secondary, with the given address as its
                    // primary.
                    if (!configFile.TryUpdate(x => x.SetIsPrimaryConfigServer(false)))
                    {
                        return ErrorActionResult("Failed to save the isPrimaryConfigServer details in the configuration.", errorCode: ErrorCodes.JoinZone);
                    }
                    if (!configFile.TryUpdate(x => x.SetPrimaryConfigServiceUrl(primaryCS)))
                    {
                        return ErrorActionResult("Failed to save Primary Zone Controller details in the configuration.", errorCode: ErrorCodes.JoinZone);
                    }

                    if (isStorageCenterEnabled)
                    {
                        var validateJoinUsingSCKeysResult = this.ValidateJoinUsingSCKeys(passphrase, zoneName, isMultiTenant, storageLoc, zoneId, storageLocationType);
                        if (!validateJoinUsingSCKeysResult.IsSuccess)
                        {
                            return validateJoinUsingSCKeysResult;
                        }

                        // Joining reads the existing test key and does not create a new one,
                        // because the keys belong to the zone.
                        testKey = validateJoinUsingSCKeysResult.TestKey;
                    }

                    if (!OnPremise.CreateOrJoinZone(ref storageCenterIdSaved, zoneName, isMultiTenant, extAddress, hostname, true, false, passphrase, ref szcp,
                        isStorageCenterEnabled, storageProviderType, isCifsEnabled, isSPEnabled, context.IsFilePreviewingEnabled, context.IsFileEditingEnabled))
                    {
                        return ErrorActionResult("Failed to join zone '" + zoneName + "': " + OnPremise.lastErrorMsg);
                    }
                    // Compared with string.Empty only, and the join call has already run by this
                    // point.
                    if (passphrase == string.Empty)
                    {
                        return ErrorActionResult("Passphrase is empty", "Invalid Param - Passphrase is empty");
                    }
                    // A protection failure is logged and the join goes on without a stored
                    // passphrase.
                    try
                    {
                        var encryptedPassPhrase = passphrase.ProtectBase64();
                        if (!configFile.TryUpdate(x => x.SetTempData1(encryptedPassPhrase)))
                        {
                            return ErrorActionResult("Failed to save PassPhrase");
                        }
                    }
                    catch (Exception ex)
                    {
                        this._logger.LogError(ex, "Problem Encrypting the data");
                    }

                    if (isCifsEnabled)
                    {
                        var configureCifsResult = ConfigureCIFS(passphrase, context.EnableCicoForCifs, context.ServiceAccountDomain, context.ServiceAccountUserName, context.ServiceAccountPassword);
                        if (!configureCifsResult.IsSuccess)
                        {
                            return configureCifsResult;
                        }
                    }

                    if (isSPEnabled)
                    {
                        var configureSharePointResult = ConfigureSharePoint(passphrase);
                        if (!configureSharePointResult.IsSuccess)
                        {
                            return configureSharePointResult;
                        }
                    }
                }
                szcp.MeldaRixUrl = this._meldaRixAuthService.GetMeldaRixUrl();

                // The storage password is encrypted with the passphrase so the zone config never
                // holds it in plain text. When no password was given, the existing encrypted data
                // is kept.
                if (isStorageCenterEnabled)
                {
                    if (!string.IsNullOrEmpty(storagePassword))
                    {
                        szcp.StorageTempData = OnPremise.EncryptKeyAES(storagePassword, passphrase, true);
                    }

                    szcp.StorageUserName = storageUserName;
                    szcp.StorageLocation = storageLoc;
                }
            }

            // && binds first, so this runs for any passphrase change, and for zone creation only
            // when a passphrase is present.
            if (context.ChangePassphrase || context.CreateZone && !string.IsNullOrEmpty(passphrase))
            {
                try
                {
                    var encryptedPassPhrase = passphrase.ProtectBase64();
                    if (!configFile.TryUpdate(x => x.SetTempData1(encryptedPassPhrase)))
                    {
                        return ErrorActionResult("Failed to save PassPhrase");
                    }
                }
                catch (Exception ex)
                {
                    this._logger.LogError(ex, "Problem Encrypting the data");
                }
            }

            if (isStorageCenterEnabled)
            {
                szcp.StorageLocation = storageLoc;
                // The controller and queue server bindings are always rewritten when the storage
                // controller is enabled. AddBindings later does this again only if the host name
                // changed.
                if (!ConfigServiceHelpers.UpdateStorageCenterBindingUsingCS(hostname, storageCenterIdSaved, extAddress))
                {
                    return ErrorActionResult("Failed to save StorageCenter Binding");
                }
                if (!ConfigServiceHelpers.UpdateQueueServerBindingUsingCS(hostname, storageCenterIdSaved, extAddress, context.QSdkAddress))
                {
                    return ErrorActionResult("Failed to save QueueServer Binding");
                }

                if (context.EnableOnPremPreviews)
                {
                    this._logger.LogDebug($"EnableOnPremPreviews: {context.EnableOnPremPreviews}");
                    // The normalized URL is returned to the caller as OwaUrl.
                    owaUrlSaved = OnPremise.NormalizeSecureUrl(context.OwaUrl.Trim());
                    if (!string.IsNullOrEmpty(owaUrlSaved))
                    {
                        var serviceResult = ConfigureOwaWopiUrls(owaUrlSaved, extAddress, szcp.ZoneID);
                        if (!serviceResult.IsSuccess) { return serviceResult; }
                    }
                    else
                    {
                        return ErrorActionResult("Microsoft Office Web Apps Server URL cannot be empty");
                    }
                }
                else if (!context.IsJoin)
                {
                    // With previews off, the WOPI server URL is still published and the OWA URL is
                    // cleared. A joining controller skips this. A failure here is only logged.
                    var wopiUrl = extAddress.TrimEnd('/') + "/WopiServer";
                    var filePreviewsConfig = new FilePreviewsConfig { owaUrl = string.Empty, wopiUrl = wopiUrl };

                    var result = V6Config.GetWritable<WopiServerOptions>().UpdateFrom(filePreviewsConfig) == true;
                    if (!result)
                        this._logger.LogError("Failed to save Wopi Url in registry");
                    else
                    {
                        var configList = new[]
                                {
                                    new OnPremise.ZoneStorageConfig("Wopi-Url", wopiUrl, "true"),
                                };
                        result = _wopiHelper.UpdateZoneMetadata(szcp.ZoneID, configList);
                    }
                }

                // These flags are kept as the strings "true" and "false", and bool.Parse reads
                // them back below.
                szcp.StorageCenterEnabled = "true";
            }
            else
            {
                szcp.StorageCenterEnabled = "false";
            }

            if (isCifsEnabled)
            {
                // ConfigureCIFS reuses an existing CIFS key, so this call only refreshes the
                // check-in/check-out settings and saves them.
                var serviceResult = ConfigureCIFS(passphrase, context.EnableCicoForCifs, context.ServiceAccountDomain, context.ServiceAccountUserName, context.ServiceAccountPassword);
                if (!serviceResult.IsSuccess) { return serviceResult; }
                // The connector's default URL comes from the current options value, read when this
                // line runs.
                var defaultVDiropconfigCIFS = _ncOptions.CurrentValue.DefaultUrl;
                if (!ConfigServiceHelpers.UpdateCIFSConnectorBindingUsingCS(hostname, storageCenterIdSaved, extAddress, defaultVDiropconfigCIFS))
                {
                    return ErrorActionResult("Failed to save NetworkShare Binding");
                }
                szcp.CIFSEnabled = "true";

            }
            else
            {
                szcp.CIFSEnabled = "false";
            }

            if (isSPEnabled)
            {
                // ConfigureSharePoint returns at once when the key already exists.
                var serviceResult = ConfigureSharePoint(passphrase);
                if (!serviceResult.IsSuccess) { return serviceResult; }
                var defaultVDiropconfigSP = _spOptions.CurrentValue.DefaultUrl;
                if (!ConfigServiceHelpers.UpdateSPConnectorBindingUsingCS(hostname, storageCenterIdSaved, extAddress, defaultVDiropconfigSP))
                {
                    return ErrorActionResult("Failed to save SharePoint Binding");
                }
                szcp.SPEnabled = "true";
            }
            else
            {
                szcp.SPEnabled = "false";
            }

            // A disabled DLP setting also clears the URL, so a stale ICAP address is not kept.
            if (context.EnableDlp)
            {
                szcp.DLPEnabled = "true";
                szcp.ICAPURL = context.IcapDlpUrl;
            }
            else
            {
                szcp.DLPEnabled = "false";
                szcp.ICAPURL = "";
            }

            // bool.ToString gives "True" or "False", and ToLower makes it match the "true"/"false"
            // text of the other flags.
            szcp.AVEnabled = context.EnableAV.ToString().ToLower();
            szcp.ICAPAVURL = context.EnableAV ? context.IcapAVUrl : string.Empty;

            szcp.OnPremPreviewEnabled = context.EnableOnPremPreviews ? "true" : "false";
            szcp.OnPremEditingEnabled = context.EnableOnPremEditing ? "true" : "false";

            // Only a primary that is not joining pushes the zone config. Inside, IsJoin is already
            // false, so the deletions run only when a zone is being created. The controller record
            // is always removed, and the zone too.
            if (!context.IsJoin && IsPrimaryConfigServer() && !ConfigServiceHelpers.UpdateConfigUsingCS(szcp))
            {
                if (context.CreateZone || context.IsJoin)
                {
                    this._logger.LogError("Failed to save StorageCenter Config Settings:: Deleting StorageCenter");
                    OnPremise.DeleteStorageCenter(storageCenterIdSaved);
                    if (context.CreateZone)
                    {
                        this._logger.LogError("Failed to save StorageCenter Config Settings:: Deleting StorageZone");
                        OnPremise.DeleteZone(V6Config.Get<StorageCenterOptions>().ZoneId);
                    }
                }

                return ErrorActionResult("Failed to save StorageCenter Configuration Settings");
            }

            // Records the enabled state locally even on secondaries. The TryUpdate result is not
            // checked.
            configFile.TryUpdate(x => x.SetIsEnabled(bool.Parse(szcp.StorageCenterEnabled)));

            if (szcp.StorageCenterEnabled == "true")
            {
                var cloudStorageConfig = default(CloudStorageUploaderConfig);
                // A secondary takes the provider settings from the primary with a forced fetch. If
                // none come back, it falls back to Network.
                if (!IsPrimaryConfigServer())
                {
                    cloudStorageConfig = ConfigServiceHelpers.GetCloudStorageUploaderServiceConfig(ConfigServiceHelpers.ConfigServerType.LocalStorageZoneConfig, forceFetch: true);
                    if (cloudStorageConfig == null)
                    {
                        cloudStorageConfig = new CloudStorageUploaderConfig { StorageProvider = StorageProviderType.Network.ToString() };
                    }
                }
                else
                {
                    // The primary builds the settings from the selection. Credentials and the
                    // container or bucket name are encrypted with the passphrase, and the Azure
                    // account name is stored as typed.
                    var storageProviderType = context.StorageProviderTypeSelected;
                    cloudStorageConfig = new CloudStorageUploaderConfig { StorageProvider = storageProviderType.ToString() };

                    if (storageProviderType == StorageProviderType.Azure)
                    {
                        cloudStorageConfig.AzureAccountName = azureAccountName;
                        cloudStorageConfig.AzureSecretKey = OnPremise.EncryptKeyAES(azureSecretKey, passphrase, true);
                        cloudStorageConfig.AzureContainerName = OnPremise.EncryptKeyAES(azureContainerName, passphrase, true);
                    }
                    else if (storageProviderType == StorageProviderType.S3)
                    {
                        cloudStorageConfig.S3AccessKey = OnPremise.EncryptKeyAES(s3AccessKey, passphrase, true);
                        cloudStorageConfig.S3SecretKey = OnPremise.EncryptKeyAES(s3SecretKey, passphrase, true);
                        cloudStorageConfig.S3ContainerName = OnPremise.EncryptKeyAES(s3BucketName, passphrase, true);
                    }

                }

                // Saves locally, and on the primary also to the configuration service.
                var setRegistryConfigResult = SetStorageSpecificRegistryValues(cloudStorageConfig);
                if (!setRegistryConfigResult.IsSuccess)
                {
                    return setRegistryConfigResult;
                }
            }

            // On a join, a failure to write the local config deletes the new controller record,
            // and Save reports the failure.
            if (context.IsJoin && !ConfigServiceHelpers.UpdateSCConfigRegistry(szcp))
            {
                this._logger.LogError("Failed to save StorageCenter Config Settings:: Deleting StorageCenter");
                OnPremise.DeleteStorageCenter(storageCenterIdSaved);
                return ErrorActionResult("Failed to save StorageCenter Configuration Settings");
            }

            // Queues and storage folders are created only for a new zone or a moved location, and
            // never on a join, where the zone already has them.
            if (isStorageCenterEnabled && (locationChanged || context.CreateZone))
            {
                if (!context.IsJoin)
                {
                    OnPremise.CreateSystemQueues();

                    if (!OnPremise.CreateStorageFolders(storageLoc))
                    {
                        return ErrorActionResult("Failed to create storage folders");
                    }
                }
            }

            // Each feature has its own fixed queue identifier. The queue is created when the
            // feature is on and deleted when it is off, on the primary or when creating.
            this.ConfigureQueue(context.CreateZone, context.EnableDlp, "B86DF0CF-0D75-42DD-ACC2-F03E8FAAAD75");
            this.ConfigureQueue(context.CreateZone, context.EnableAV, "914DF171-825A-4E0A-B622-384C0778386F");

            // Joiners take connector lists from the zone, so only a creating or updating server
            // pushes its white and black lists.
            if (!context.IsJoin && IsConnectorsConfigured())
            {
                this.ConfigureConnectors(whiteList, blackList);
            }

            var addBindingsResult = AddBindings(hostnameSaved, hostname, extAddress, storageCenterIdSaved, context.QSdkAddress, isStorageCenterEnabled);

            if (!addBindingsResult.IsSuccess)
            {
                return addBindingsResult;
            }

            if (isStorageCenterEnabled && IsPrimaryConfigServer())
            {
                // IsEncrDisabled equals EnableEncryption only when the stored state differs from
                // the request. For example, a request to enable with encryption currently disabled
                // gives true == true. So the setting is written only when it changes, or always
                // for a new zone.
                if (context.CreateZone || (context.EnableEncryption == OnPremise.IsEncrDisabled()))
                {
                    if (OnPremise.SaveEncrSetting(context.EnableEncryption ? "true" : "false", storageLoc))
                        this._logger.LogInformation($"Saved Encryption setting. Encryption enabled? {context.EnableEncryption}");
                }
            }

            var isPrimaryConfigServer = this.IsPrimaryConfigServer();

            // A secondary pulls the storage zone service config after saving, so its local copy
            // matches the primary.
            if (!isPrimaryConfigServer)
            {
                ConfigServiceHelpers.GetAllConfigfromCS(ConfigServiceHelpers.ConfigServerType.StorageZoneService, false, null, null);
            }

            // Returns the values the caller should keep as the new saved state for the next Save,
            // not only the request values.
            return new SaveResult
            {
                IsSuccess = true,
                IsCifsEnabled = isCifsEnabled,
                IsSPEnabled = isSPEnabled,
                ExtAddress = extAddress,
                IsStorageCenterEnabled = isStorageCenterEnabled,
                IsPrimaryConfigServer = isPrimaryConfigServer,
                StorageUserName = storageUserNameSaved,
                StoragePassword = storagePasswordSaved,
                StorageLocation = storageLocationSaved,
                PrimaryCS = primaryCSSaved,
                StorageCenterId = storageCenterIdSaved,
                OwaUrl = owaUrlSaved,
                ZoneName = zoneName
            };
        }
        /// <summary>
        /// Sends the white and black lists to the configuration service. Save ignores the returned
        /// result.
        /// </summary>
        private BaseActionResult ConfigureConnectors(string whiteList, string blackList)
        {
            var connectorsConfig = new ConnectorsConfig()
            {
                WhiteList = whiteList,
                BlackList = blackList
            };

            if (!ConfigServiceHelpers.UpdateConnectorsConfigUsingCS(connectorsConfig))
            {
                return ErrorActionResult("Failed to save ConnectorsConfig Settings");
            }
            return SuccessActionResult();
        }

        /// <summary>
        /// Prepares a passphrase change without writing the keys file. It proves the old passphrase
        /// by decrypting the "testNew" entry to the saved zone id, then re-encrypts the key entries
        /// and the stored secrets with the new passphrase into the ref values. Save writes those
        /// values to disk only after the configuration server accepts the change. Without a change
        /// request it only syncs the zone config to the storage zone service on a secondary.
        /// </summary>
        private BaseActionResult UpdatePassphrase(StorageCenterConfig szcp, string StorageLoc, string passphrase,
            string passphraseSaved, bool changePassphrase, string storageLocationType, string zoneIdSaved,
            ref string testKey, ref string EncryptedtestKey, ref string encryptedKey, ref string metaEncryptedKey, ref string encryptionSetting)
        {
            this._logger.LogDebug("UpdatePassphrase Enter");

            if (changePassphrase)
            {
                if (string.IsNullOrEmpty(passphrase))
                {
                    return ErrorActionResult("Passphrase cannot be empty");
                }

                if (!this._configServiceUtility.ValidatePassphraseForMinRequirement(passphrase))
                {
                    return ErrorActionResult("Passphrases must be at least 8 characters and include at least 1 upper case letter, 1 lower case letter, 1 number, and 1 special character.");
                }

                // testKey first holds the raw test entry and is then reused for the SCData1 value.
                testKey = OnPremise.ReadKeyFromFile("testNew", StorageLoc, SCKeysFileName, false);
                if (string.IsNullOrEmpty(testKey))
                {
                    return ErrorActionResult($"Problem reading file from {storageLocationType} Location. Check if {storageLocationType} Location is correct.");
                }

                string zoneIdFromFile = null;
                try
                {
                    // A decrypt exception leaves null, which never equals the saved zone id and
                    // ends in the mismatch error.
                    zoneIdFromFile = OnPremise.DecryptKeyAES(testKey, passphraseSaved, true);
                }
                catch
                {
                    // ignored
                }

                if (zoneIdFromFile == zoneIdSaved)
                {
                    testKey = OnPremise.ReadKeyFromFile("SCData1", StorageLoc, SCKeysFileName, false);
                    if (string.IsNullOrEmpty(testKey))
                    {
                        this._logger.LogError("Problem reading encryption key from file from " + StorageLoc);
                        return ErrorActionResult("Pass Phrase could not be updated", "Problem reading encryption key from file from " + StorageLoc);
                    }

                    // The variable now holds the decrypted SCData1 key, not a zone id.
                    zoneIdFromFile = OnPremise.DecryptKeyAES(testKey, passphraseSaved, true);
                    if (string.IsNullOrEmpty(zoneIdFromFile))
                    {
                        return ErrorActionResult("Pass Phrase could not be updated", "Problem decrypting encryption key");
                    }

                    encryptedKey = OnPremise.EncryptKeyAES(zoneIdFromFile, passphrase, true);
                    if (string.IsNullOrEmpty(encryptedKey))
                    {
                        return ErrorActionResult("Pass Phrase could not be updated", "Problem encrypting encryption key");
                    }

                    var encryptionSettingKey = OnPremise.ReadKeyFromFile("SCData5", StorageLoc, SCKeysFileName, false);
                    var zoneSecret = string.Empty;
                    // When "SCData5" is missing, the setting is read from "SCData3", which is
                    // decrypted with the zone secret instead of the old passphrase. Both paths end
                    // re-encrypted with the new passphrase into encryptionSetting.
                    if (string.IsNullOrEmpty(encryptionSettingKey))
                    {
                        var encEncrSetting = OnPremise.ReadKeyFromFile("SCData3", StorageLoc, SCKeysFileName, false);//RZ passes encr setting using Shared Secret
                        if (string.IsNullOrEmpty(encEncrSetting))
                        {
                            return ErrorActionResult("PassPhrase could not be updated", "UpdatePassphrase Failed to read encryption setting from: " + StorageLoc);
                        }

                        zoneSecret = OnPremise.DecryptKeyAES(encEncrSetting, OnPremise.GetZoneSecret(), true);
                    }
                    else
                    {
                        zoneSecret = OnPremise.DecryptKeyAES(encryptionSettingKey, passphraseSaved, true);
                    }

                    if (string.IsNullOrEmpty(zoneSecret))
                    {
                        return ErrorActionResult("PassPhrase could not be updated", "UpdatePassphrase Problem decrypting encryption setting");
                    }

                    encryptionSetting = OnPremise.EncryptKeyAES(zoneSecret, passphrase, true);
                    if (string.IsNullOrEmpty(encryptionSetting))
                    {
                        return ErrorActionResult("PassPhrase could not be updated", "UpdatePassphrase Problem encrypting encryption setting");
                    }

                    // The metadata key is optional. When it is missing, metaEncryptedKey keeps its
                    // incoming value and a warning is logged.
                    var metaKey = OnPremise.ReadKeyFromFile("SCData4", StorageLoc, SCKeysFileName, false);
                    if (!string.IsNullOrEmpty(metaKey))
                    {
                        var metaKeyDecrypted = OnPremise.DecryptKeyAES(metaKey, passphraseSaved, true);
                        if (string.IsNullOrEmpty(metaKeyDecrypted))
                        {
                            return ErrorActionResult("Pass Phrase could not be updated", "Problem decrypting Meta encryption key");
                        }

                        metaEncryptedKey = OnPremise.EncryptKeyAES(metaKeyDecrypted, passphrase, true);
                        if (string.IsNullOrEmpty(metaEncryptedKey))
                        {
                            return ErrorActionResult("Pass Phrase could not be updated", "Problem encrypting Meta encryption key");
                        }
                    }
                    else
                    {
                        this._logger.LogWarning("UpdatePassphrase() Metadata encryption key absent for non-RZ zone. Ignoring.");
                    }

                    // The new test entry encrypts the saved zone id with the new passphrase, which
                    // is what ValidateJoinUsingSCKeys and this method check against later.
                    EncryptedtestKey = OnPremise.EncryptKeyAES(zoneIdSaved, passphrase, true);
                    if (string.IsNullOrEmpty(EncryptedtestKey))
                    {
                        return ErrorActionResult("Pass Phrase could not be updated", "Problem encrypting test key");
                    }

                    // Secrets are re-encrypted only when an old passphrase is available to decrypt
                    // them.
                    if (szcp != null && !String.IsNullOrEmpty(szcp.TempData2) && !String.IsNullOrEmpty(passphraseSaved))
                    {
                        var decryptString = OnPremise.DecryptKeyAES(szcp.TempData2, passphraseSaved, true);
                        szcp.TempData2 = OnPremise.EncryptKeyAES(decryptString, passphrase, true);
                    }

                    if (szcp != null && !String.IsNullOrEmpty(szcp.StorageTempData) && !String.IsNullOrEmpty(passphraseSaved))
                    {
                        var decryptString = OnPremise.DecryptKeyAES(szcp.StorageTempData, passphraseSaved, true);
                        szcp.StorageTempData = OnPremise.EncryptKeyAES(decryptString, passphrase, true);
                    }
                }
                else
                {
                    return ErrorActionResult("Error changing passphrase: Old Passphrase does not match", "UpdatePassphrase: Old Passphrase does not match");
                }
            }

            // Only a configured secondary that can still reach its configuration service sends the
            // updated zone config.
            if (ConfigServiceHelpers.IsCSConfigured() && !ConfigServiceHelpers.IsPrimaryConfigServer() &&
                ConfigServiceHelpers.GetAllConfigfromCS(ConfigServiceHelpers.ConfigServerType.StorageZoneService, false, null, null) != null)
            {
                var configData = MeldaRix.Libraries.Common.SafeJsonConverter.Serialize(szcp, Newtonsoft.Json.Formatting.Indented);
                ConfigServiceHelpers.SetInfoUsingCS(ConfigServiceHelpers.ConfigSrvInfoType.ConfigServiceStorageInfo, configData, null, ConfigServiceHelpers.ConfigServerType.StorageZoneService);
            }

            this._logger.LogDebug("UpdatePassphrase Exit");

            return SuccessActionResult();
        }

        /// <summary>
        /// Compares each requested feature with the current local state and sets up the missing
        /// pieces for newly enabled features. These are the CIFS key, the SharePoint key, the
        /// preview URLs and the keys file. Zone metadata is updated only when at least one feature
        /// differs, and a failure to get a zone id back is an error with an empty user message.
        /// </summary>
        private BaseActionResult HandleFeaturesSelection(StorageCenterConfig szcp, string StorageLoc, string passPhrase,
          string zoneName, string ZoneID, bool isCIFSEnabled, bool isSPEnabled, bool isEncryptionEnabled, bool isStorageCenterEnabled,
          bool isAzureEnabled, bool isS3Enabled, bool enableCicoForCifs, string serviceAccountDomain, string serviceAccountUserName, string serviceAccountPassword,
          bool isFilePreviewingEnabled, bool isFileEditingEnabled, string owaUrl, string extAddress,
          ref string encryptedKey, ref string testKey, ref string metaEncryptedKey, ref string encryptionSetting)
        {
            this._logger.LogDebug("HandleFeaturesSelection Enter");

            var isFeatureChanged = false;

            var storageCenterId = V6Config.Get<StorageCenterOptions>().StorageCenterId;

            // A CIFS key is created only when CIFS is being switched on and no key exists yet.
            // Switching it off only marks a change.
            if (isCIFSEnabled != _ncOptions.CurrentValue.IsEnabled)
            {
                isFeatureChanged = true;
                if (isCIFSEnabled && _ncOptions.CurrentValue.TempData3.HasNoValue())
                {
                    var serviceResult = ConfigureCIFS(passPhrase, enableCicoForCifs, serviceAccountDomain, serviceAccountUserName, serviceAccountPassword);
                    if (!serviceResult.IsSuccess) { return serviceResult; }
                }
            }

            if (isSPEnabled != OnPremise.IsSPEnabled(ConfigServiceHelpers.ConfigServerType.LocalStorageZoneConfig))
            {
                isFeatureChanged = true;
                if (isSPEnabled && !OnPremise.IsSPConfigured())
                {
                    var serviceResult = ConfigureSharePoint(passPhrase);
                    if (!serviceResult.IsSuccess) { return serviceResult; }
                }
            }

            var config = V6Config.Get<WopiServerOptions>();

            // A null OWA URI in the options counts as "", so an empty request URL with nothing
            // stored is not a change.
            if (isFilePreviewingEnabled != config.IsPreviewEnabled || (owaUrl != (config.OfficeOnlineServerUri?.ToString() ?? "")))
            {
                this._logger.LogDebug($"ConfigService.Admin.HandleFeaturesSelection: Input:{isFilePreviewingEnabled} Registry:{config.IsPreviewEnabled} Input:{owaUrl} Registry:{config.OfficeOnlineServerUri}");
                isFeatureChanged = true;
                if (isFilePreviewingEnabled)
                {
                    // URLs are written only when previews move from off to on. A URL change with
                    // previews already on marks a change without writing the URLs.
                    if (!config.IsPreviewEnabled)
                        ConfigureOwaWopiUrls(owaUrl, extAddress, szcp.ZoneID);
                }
            }

            if (isFileEditingEnabled != config.IsEditingEnabled)
            {
                this._logger.LogDebug($"ConfigService.Admin.HandleFeaturesSelection IsFileEditingEnabled: Input Value:{isFileEditingEnabled} Registry Value:{config.IsEditingEnabled}");
                isFeatureChanged = true;
            }

            if (isEncryptionEnabled != OnPremise.IsEncrDisabled()) { isFeatureChanged = true; }

            if (isStorageCenterEnabled != OnPremise.IsStorageCenterEnabled())
            {
                isFeatureChanged = true;
                // A storage controller turned on for the first time needs its keys file created
                // before the zone is updated.
                if (isStorageCenterEnabled && !OnPremise.IsStorageCenterConfigured())
                {
                    var serviceResult = ConfigureSCKeys(StorageLoc, passPhrase, zoneName, ZoneID, isEncryptionEnabled, ref encryptedKey,
                        ref testKey, ref metaEncryptedKey, ref encryptionSetting);
                    if (!serviceResult.IsSuccess) { return serviceResult; }
                }
            }

            if (isFeatureChanged)
            {
                var storageProviderType = StorageProviderType.Network;
                if (isAzureEnabled)
                {
                    storageProviderType = StorageProviderType.Azure;
                }
                else if (isS3Enabled)
                {
                    storageProviderType = StorageProviderType.S3;
                }

                // The zone is updated with the full new feature set each time, not just the
                // changed flag.
                var zoneIdSaved = OnPremise.CreateOrUpdateZone(zoneName, isStorageCenterEnabled, storageProviderType, isCIFSEnabled, isSPEnabled, isFilePreviewingEnabled, isFileEditingEnabled, false);

                if (zoneIdSaved == string.Empty)
                {
                    return ErrorActionResult(string.Empty, errorCode: ErrorCodes.None, internalErrorMessage: "Could not obtain zone ID");
                }
            }

            this._logger.LogDebug("HandleFeaturesSelection Exit");

            return SuccessActionResult();
        }

        /// <summary>
        /// Creates a new zone encryption key. It encrypts that key, the zone id as a test value,
        /// and the encryption setting with the passphrase, returns them by ref, and writes them
        /// with metaEncryptedKey to the keys file. The four writes stop at the first failure. With
        /// an empty metaEncryptedKey, the "SCData4" entry is written from that empty value.
        /// </summary>
        private BaseActionResult ConfigureSCKeys(string StorageLoc, string passPhrase, string zoneName, string ZoneID,
            bool isEncryptionEnabled, ref string encryptedKey, ref string testKey, ref string metaEncryptedKey, ref string encryptionSetting)
        {
            this._logger.LogDebug("ConfigureSCKeys Enter");

            var errorCode = ErrorCodes.SCKeysConfiguration;
            var encryptKey = OnPremise.CreateEncryptionKey();
            if (string.IsNullOrEmpty(encryptKey))
            {
                return ErrorActionResult("Failed to create zone " + zoneName, "Failed to create encryption key", errorCode);
            }
            encryptedKey = OnPremise.EncryptKeyAES(encryptKey, passPhrase, true);

            if (string.IsNullOrEmpty(encryptedKey))
            {
                return ErrorActionResult("Failed to create zone " + zoneName, "Failed to encrypt encryption key", errorCode);
            }

            // The encrypted zone id is what joining controllers later decrypt to check their
            // passphrase. Unlike the other values, its empty result is not checked.
            testKey = OnPremise.EncryptKeyAES(ZoneID, passPhrase, true);
            // The setting is stored as bool text, "True" or "False", before encryption.
            encryptionSetting = OnPremise.EncryptKeyAES(isEncryptionEnabled.ToString(), passPhrase, true);

            if (string.IsNullOrEmpty(encryptionSetting))
            {
                return ErrorActionResult("Failed to create zone " + zoneName, "Failed to encrypt encryption setting", errorCode);
            }

            if (!(OnPremise.StoreKeyOnDisk("SCData1", encryptedKey, StorageLoc, SCKeysFileName) &&
                OnPremise.StoreKeyOnDisk("testNew", testKey, StorageLoc, SCKeysFileName) &&
                OnPremise.StoreKeyOnDisk("SCData5", encryptionSetting, StorageLoc, SCKeysFileName)
                && OnPremise.StoreKeyOnDisk("SCData4", metaEncryptedKey, StorageLoc, SCKeysFileName)
                ))
            {
                return ErrorActionResult("Could not modify the configuration file: 'SCKeys.txt'.", errorCode: errorCode);
            }

            this._logger.LogDebug("ConfigureSCKeys Exit");

            return SuccessActionResult();
        }

        /// <summary>
        /// Makes sure a CIFS connector key exists, applies the check-in/check-out settings and
        /// saves the config through the options service. An existing key in TempData3 is kept, so
        /// repeated calls do not create a new key. A missing passphrase is taken from the registry.
        /// </summary>
        private BaseActionResult ConfigureCIFS(string passphrase, bool enableCicoForCifs, string serviceAccountDomain, string serviceAccountUserName, string serviceAccountPassword)
        {
            this._logger.LogDebug("ConfigureCIFS Enter");

            if (string.IsNullOrEmpty(passphrase))
            {
                passphrase = OnPremise.GetPassPhraseFromRegistry();
            }

            var cifsConfig = _configurationService.GetCifsConfigFromOptions();

            if (cifsConfig == null || string.IsNullOrEmpty(cifsConfig.TempData3))
            {
                var prepareCifsConfigResult = PrepareCifsConfig(passphrase);
                if (!prepareCifsConfigResult.IsSuccess)
                {
                    // The connector error code is set here because PrepareCifsConfig does not set
                    // one.
                    prepareCifsConfigResult.ErrorCode = ErrorCodes.ConnectorConfiguration;
                    return prepareCifsConfigResult;
                }

                cifsConfig = prepareCifsConfigResult.Config;
            }

            // Changes only the in-memory config. The save below persists the key and the account
            // settings together.
            var configResult = AddCicoConfig(passphrase, cifsConfig, enableCicoForCifs, serviceAccountDomain, serviceAccountUserName, serviceAccountPassword);
            if (!configResult.IsSuccess)
            {
                return configResult;
            }

            if (!_configurationService.SetCifsConfigUsingOptions(cifsConfig))
            {
                return ErrorActionResult("Failed to save CIFS configuration settings");
            }

            this._logger.LogDebug("ConfigureCIFS Exit");

            return SuccessActionResult();
        }

        /// <summary>
        /// Proves access to a location by creating a small file and deleting it. Failures are
        /// logged with the path, and the user gets a message naming the missing permission, write
        /// or delete. A leftover file from a failed delete stays in place.
        /// </summary>
        private BaseActionResult ValidateStorageLocation(string filePath, string storageLocationType)
        {
            var result = new BaseActionResult { IsSuccess = true, Message = string.Empty };

            try
            {
                // false overwrites rather than appends, and the file is closed before the delete
                // is tried.
                using (var streamWriter = new StreamWriter(filePath, false))
                {
                    streamWriter.Write("SCTest");
                    streamWriter.Flush();
                }
            }
            catch (Exception ex)
            {
                this._logger.LogError(ex, "An error occurred validating storage location: writing to " + filePath);
                result.IsSuccess = false;
                result.Message = $"Problem accessing {storageLocationType} Location. " +
                                 $"Check if the {storageLocationType} Location is correct and the user has write permission.";
                return result;
            }

            try
            {
                if (File.Exists(filePath))
                {
                    File.Delete(filePath);
                }
            }
            catch (Exception ex)
            {
                this._logger.LogError(ex, "An error occurred validating storage location: deleting " + filePath);
                result.IsSuccess = false;
                result.Message = $"Problem accessing {storageLocationType} Location. " +
                                 $"Check if the {storageLocationType} Location is correct and the user has delete permission.";
                return result;
            }
            return result;
        }

        private bool IsIISComponentInstalled(string componentKey)
        {
            var isInstalled = false;
            // Only an empty or blank key throws, as a caller error. Registry or parse failures are
            // logged and give false.
            if (string.IsNullOrWhiteSpace(componentKey))
                throw new ArgumentNullException(nameof(componentKey));

            try
            {
                const string registryKey = @"SOFTWARE\Microsoft\InetStp\Components";
                // IIS marks an installed component with the value 1. The "0" default makes a
                // missing value read as not installed, and non-numeric text throws into the catch.
                isInstalled = int.Parse(this._registryUtil.GetValue(registryKey, componentKey, "0")) == 1;
            }
            catch (Exception e)
            {
                this._logger.LogError(e, "IsIisComponentInstalled() exception");
            }

            return isInstalled;
        }

        /// <summary>
        /// Connects to the ICAP server in the given mode and asks for its version, with a 30-second
        /// timeout and a 60-second preview value. An empty input returns a prompt. A malformed URI
        /// or a network error gives "Unable to reach ICAP Server.", while an IcapException's own
        /// message is passed through to the user.
        /// </summary>
        private BaseActionResult ValidateIcapServerUrl(string icapUrlInput, IcapMode icapMode)
        {
            var result = new BaseActionResult { IsSuccess = false };
            try
            {
                if (string.IsNullOrEmpty(icapUrlInput))
                {
                    result.IsSuccess = false;
                    result.Message = "Please provide an ICAP Server.";
                    return result;
                }

                // The Uri constructor throws on a malformed address, which gives the generic
                // message in the catch.
                var icapUri = new Uri(icapUrlInput);
                var icapTimeout = TimeSpan.FromSeconds(30);
                var icapPreview = TimeSpan.FromSeconds(60);

                using (var client = new IcapClient(icapUri, icapTimeout, icapPreview, false, null, "PUT", icapMode))
                {
                    var version = client.GetIcapProviderVersion();
                    result.IsSuccess = true;
                    result.Message = "Valid. ICAP Version: "+version;
                    return result;
                }
            }
            catch (Exception ex)
            {
                result.IsSuccess = false;
                result.Message = ex is IcapException ? ex.Message : "Unable to reach ICAP Server.";
                return result;
            }
        }

        /// <summary>
        /// Logs the internal message when one is given, otherwise the user message, and returns a
        /// failure with only the user message and error code. This way internal detail reaches the
        /// log but not the caller.
        /// </summary>
        private BaseActionResult ErrorActionResult(string userErrorMessage, string internalErrorMessage = "", ErrorCodes errorCode = ErrorCodes.None)
        {
            this._logger.LogError(string.IsNullOrEmpty(internalErrorMessage) ? userErrorMessage : internalErrorMessage);
            return new BaseActionResult
            {
                Message = userErrorMessage,
                ErrorCode = errorCode,
                IsSuccess = false
            };
        }

        /// <summary>
        /// Carries no message or error code.
        /// </summary>
        private BaseActionResult SuccessActionResult()
        {
            return new BaseActionResult { IsSuccess = true };
        }
    }
}
