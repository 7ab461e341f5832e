/*
 * Configures a zone controller. It checks cloud storage credentials, ICAP servers, domain service
 * accounts and storage share paths, and its Save method creates a new zone, joins an existing one
 * or updates the current controller. Save first validates the form and may pull the zone's
 * settings from the primary controller. It then reconnects to the storage share, test-writes to
 * it, re-encrypts key material when the passphrase changes, and configures connectors, previews,
 * bindings, queues and the cloud uploader before pushing the assembled StorageCenterConfig.
 * Secrets are encrypted with the zone passphrase through OnPremise, while the zone key, test key,
 * encryption flag and meta key are named entries of SCKeys.txt in the storage location. Helpers
 * report through BaseActionResult and Save returns at the first failure, so writes made by earlier
 * steps are left in place.
 */
using System.Text;
using System.Text.RegularExpressions;
using MeldaRix.StorageCenter.ConfigService.BusinessLogic.Models;
using MeldaRix.Libraries.StorageCenter;
using MeldaRix.Libraries.StorageCenter.AdminUtils;
using MeldaRix.Libraries.StorageCenter.V3APIUtils;
using MeldaRix.Libraries.Common.Extensions;
using System.Xml;
using System.DirectoryServices.AccountManagement;
using Microsoft.Extensions.Logging;
using System;
using System.IO;
using System.ServiceProcess;
using MeldaRix.StorageCenter.Common.Configuration;
using MeldaRix.StorageCenter.Common.Utilities;
using MeldaRix.Libraries.ScanService.ICAP;
using MeldaRix.Libraries.Common;
using MeldaRix.StorageCenter.Common.Extensions;
using MeldaRix.StorageCenter.Common.Security;
using MeldaRix.Libraries.Viewers.Wopi;
using MeldaRix.Libraries.RegistryUtils;
using MeldaRix.Libraries.StorageCenter.StorageConfig;
using MeldaRix.Libraries.StorageInterfaces;
using MeldaRix.StorageCenter.Common.Infrastructure.Configuration.WritableOptions;
using Microsoft.Extensions.Options;
using MeldaRix.Libraries.V6Compatibility;
using LogLevel = MeldaRix.Libraries.StorageCenter.LogLevel;
using ZoneStorageConfig = MeldaRix.Libraries.StorageCenter.OnPremise.ZoneStorageConfig;

namespace MeldaRix.StorageCenter.ConfigService.BusinessLogic.Services
{
    /// <summary>
    /// Keeps only readonly injected services and one constant. Each call therefore works from
    /// whatever the options, registry, key file and remote services hold at that moment, and
    /// nothing is cached between calls.
    /// </summary>
    public class AdminService : IAdminService
    {
        private readonly IOnPremiseWrapper _onPremiseWrapper;
        private readonly IAccountsService _accountsService;
        private readonly IWopiHelper _wopiHelper;
        private readonly IMeldaRixAuthService _meldaRixAuthService;
        private readonly IConfigServiceUtility _configServiceUtility;
        private readonly IRegistryUtil _registryUtil;

        /// <summary>
        /// Read through CurrentValue each time it is used. CIFS enablement, its stored key and its
        /// default binding URL therefore follow the options as they currently stand.
        /// </summary>
        private readonly IOptionsMonitor<NetworkShareConnectorOptions> _ncOptions;
        /// <summary>
        /// Supplies only the default SharePoint connector URL that Save writes into the SharePoint
        /// binding.
        /// </summary>
        private readonly IOptionsMonitor<SharePointConnectorOptions> _spOptions;
        private readonly ILogger<AdminService> _logger;
        /// <summary>
        /// Reads and writes the CIFS connector configuration. ConfigureCIFS is the only caller in
        /// this class.
        /// </summary>
        private readonly IConfigurationService _configurationService;
        /// <summary>
        /// Runs discovery checks against a preview server. It offers either the full provider
        /// approval or the lighter load of the hosting discovery document.
        /// </summary>
        private readonly IPreFlightCheckService _preFlightCheckService;

        /// <summary>
        /// Throws ArgumentNullException at once for eight of the eleven dependencies. The two
        /// option monitors and the configuration service are stored as given, so a null there only
        /// appears when that member is first read.
        /// </summary>
        public AdminService(IOnPremiseWrapper onPremiseWrapper, 
            IAccountsService accountsService, 
            IWopiHelper wopiHelper, 
            IMeldaRixAuthService meldaRixAuthService, 
            IConfigServiceUtility configServiceUtility, 
            IRegistryUtil registryUtil, 
            IOptionsMonitor<NetworkShareConnectorOptions> ncOptions, 
            IOptionsMonitor<SharePointConnectorOptions> spOptions, 
            ILogger<AdminService> logger, 
            IConfigurationService configurationService, 
            IPreFlightCheckService preFlightCheckService)
        {
            _onPremiseWrapper = onPremiseWrapper ?? throw new ArgumentNullException("onPremiseWrapper");
            _accountsService = accountsService ?? throw new ArgumentNullException("accountsService");
            _wopiHelper = wopiHelper ?? throw new ArgumentNullException("wopiHelper");
            _meldaRixAuthService = meldaRixAuthService ?? throw new ArgumentNullException("meldaRixAuthService");
            _configServiceUtility = configServiceUtility ?? throw new ArgumentNullException("configServiceUtility");
            _registryUtil = registryUtil ?? throw new ArgumentNullException("registryUtil");
            _ncOptions = ncOptions;
            _spOptions = spOptions;
            _logger = logger ?? throw new ArgumentNullException("logger");
            _configurationService = configurationService;
            _preFlightCheckService = preFlightCheckService ?? throw new ArgumentNullException("preFlightCheckService");
        }

        /// <summary>
        /// Name of the keys file kept in the storage location. ConfigureSCKeys and Save write the
        /// entries SCData1 (zone key), testNew (zone id), SCData5 (encryption flag) and SCData4
        /// (meta key), each encrypted with the passphrase. UpdatePassphrase and
        /// ValidateJoinUsingSCKeys read them back.
        /// </summary>
        private const string SCKeysFileName = "SCKeys.txt";

        /// <summary>
        /// Returns true only on an exact provider match, so Unknown or the other cloud provider
        /// gives false. The S3 check below works the same way.
        /// </summary>
        public bool IsAzureEnabledInRegistry()
        {
            return _onPremiseWrapper.GetStorageProviderType() == StorageProviderType.Azure;
        }

        public bool IsS3EnabledInRegistry()
        {
            return _onPremiseWrapper.GetStorageProviderType() == StorageProviderType.S3;
        }

        /// <summary>
        /// Returns false in three cases: the config service is not configured, the option is unset,
        /// or reading it throws. The exception is logged, not rethrown. Save calls this several
        /// times after it has rewritten the primary flag, so the value is read fresh on each call.
        /// </summary>
        public bool IsPrimaryConfigServer()
        {
            var isPrimaryCS = false;
            try
            {
                if (ConfigServiceHelpers.IsCSConfigured())
                {
                    // A null IsPrimaryConfigServer option counts as a secondary controller.
                    isPrimaryCS = V6Config.Get<StorageCenterOptions>().IsPrimaryConfigServer ?? false;                    
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "IsPrimaryConfigServer Exception");
            }

            _logger.LogDebug($"IsPrimaryConfigServer Exit - {isPrimaryCS}");

            return isPrimaryCS;
        }

        /// <summary>
        /// Either IIS authentication component is enough. Save requires one of them whenever the
        /// CIFS or SharePoint connector is enabled.
        /// </summary>
        private bool ValidateIISAuth()
        {
            return IsIISComponentInstalled("BasicAuthentication") || IsIISComponentInstalled("WindowsAuthentication");
        }

        /// <summary>
        /// Probes the DLP server in request-modification (REQMOD) mode. The antivirus check below
        /// uses response-modification (RESPMOD) mode. Both return ValidateIcapServerUrl's result
        /// unchanged.
        /// </summary>
        public BaseActionResult ValidateIcapDlpUrl(string icapUrlInput)
        {
            return ValidateIcapServerUrl(icapUrlInput, IcapMode.requestModification);
        }

        public BaseActionResult ValidateIcapAVUrl(string icapUrlInput)
        {
            return ValidateIcapServerUrl(icapUrlInput, IcapMode.responseModification);
        }

        /// <summary>
        /// Lists the account's buckets to prove the credentials work. Save calls this again and
        /// then checks that the selected bucket name is in BucketNames. There are three failure
        /// outcomes: a null list, an empty list, and an exception. An exception is logged and
        /// reported with the same message as a null list, and the secret key is never logged.
        /// </summary>
        public S3CredentialsValidationResult GetS3BucketList(string s3AccessKey, string s3SecretKey)
        {
            if (string.IsNullOrEmpty(s3AccessKey) || string.IsNullOrEmpty(s3SecretKey))
            {
                return new S3CredentialsValidationResult()
                {
                    IsSuccess = false,
                    Message = "Required credentials are missing."
                };
            }
            try
            {
                // Endpoint and path-style addressing come from the default S3 config source, so
                // the credentials are tested against the configured endpoint rather than a fixed
                // one.
                var endpoint = S3CloudStorageConfigSource.Default.GetEndpointAddress();
                var forcePathStyle = S3CloudStorageConfigSource.Default.GetS3ForcePathStyle();
                var cs = StorageUtils.GetNewS3CloudStorage(s3AccessKey, s3SecretKey, endpoint, forcePathStyle);
                // Blocks until the asynchronous listing finishes. This method is synchronous, and
                // so is Save, which calls it.
                var bucketNames = cs.GetContainerList().ExecuteSync();

                if (bucketNames == null)
                {
                    return new S3CredentialsValidationResult()
                    {
                        IsSuccess = false,
                        Message = "Validation failed. Please verify that the credentials are accurate."
                    };
                }

                // An account with zero buckets is rejected even though its credentials are valid,
                // because Save needs a bucket from this list to match the chosen name.
                if (bucketNames.Count == 0)
                {
                    return new S3CredentialsValidationResult()
                    {
                        IsSuccess = false,
                        Message = "No bucket found in this account. Please use another account."
                    };
                }

                return new S3CredentialsValidationResult()
                {
                    IsSuccess = true,
                    Message = "Validation successful.",
                    BucketNames = bucketNames
                };
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "GetS3BucketList error.");
            }

            return new S3CredentialsValidationResult()
            {
                IsSuccess = false,
                Message = "Validation failed. Please verify that the credentials are accurate."
            };
        }

        /// <summary>
        /// Azure counterpart of GetS3BucketList. Success requires a non-null, non-empty container
        /// list, and ContainerNames is set only on success. Save relies on that by testing
        /// IsSuccess before it reads ContainerNames.
        /// </summary>
        public AzureCredentialsValidationResult GetAzureContainerList(string azureAccountName, string azureSecretKey)
        {
            var result = new AzureCredentialsValidationResult();
            if (string.IsNullOrEmpty(azureAccountName) || string.IsNullOrEmpty(azureSecretKey))
            {
                result.IsSuccess = false;
                result.Message = "Required credentials are missing.";
                return result;
            }

            try
            {
                var cs = StorageUtils.GetNewAzureCloudStorage(azureAccountName, azureSecretKey, AzureCloudStorageConfigSource.Default.GetEndpointAddress());
                var containersNames = cs.GetContainerList().ExecuteSync();
                if (containersNames == null)
                {
                    result.IsSuccess = false;
                    result.Message = "Validation failed. Please verify that the credentials are accurate.";
                    return result;
                }
                if (containersNames.Count == 0)
                {
                    result.IsSuccess = false;
                    result.Message = "No containers found in this account. Please use another account.";
                    return result;
                }

                result.IsSuccess = true;
                result.Message = "Validation successful.";
                result.ContainerNames = containersNames;
                return result;
            }
            catch (Exception ex)
            {
                // Logs only the account name, in quotes, so the secret key stays out of the log.
                _logger.LogError(ex, "GetAzureContainerList. " + "Account: " + '\'' + (azureAccountName ?? string.Empty) + '\'');
            }

            result.IsSuccess = false;
            result.Message = "Validation failed. Please verify that the credentials are accurate.";
            return result;
        }

        /// <summary>
        /// Saves the uploader config locally first. On the primary controller it also pushes the
        /// config through the config service. If that push fails, the local save is not undone, and
        /// the message tells the caller which of the two stores failed.
        /// </summary>
        private BaseActionResult SetStorageSpecificRegistryValues(CloudStorageUploaderConfig config)
        {
            _logger.LogDebug("SetStorageSpecificRegistryValues Enter");
            var result = new BaseActionResult {IsSuccess = true};
            if (!SaveCloudStorageUploaderConfig(config))
            {
                var message = "Failed to save Object Storage Settings";
                _logger.LogError(message);
                result.IsSuccess = false;
                result.Message = message;
                return result;
            }

            if (IsPrimaryConfigServer())
            {
                if (!ConfigServiceHelpers.UpdateCloudStorageUploaderConfigUsingCS(config))
                {                    
                    var message = "Failed to save Cloud based Object Storage Settings";
                    _logger.LogError(message);
                    result.IsSuccess = false;
                    result.Message = message;
                    return result;
                }
            }

            return result;
        }

        /// <summary>
        /// Returns true for a null config, meaning there is nothing to save. Otherwise it parses
        /// StorageProvider by enum name. Enum.TryParse also accepts numeric strings, so "1" maps to
        /// whichever member has value 1. The provider name is written to options first, and
        /// provider-specific settings follow only for a known type. For example, "S3" sets the
        /// provider and then saves through the S3 source, while "Unknown" only records the
        /// provider.
        /// </summary>
        public static bool SaveCloudStorageUploaderConfig(CloudStorageUploaderConfig config)
        {
            if (config == null)
            {
                return true;
            }

            if (!Enum.TryParse(config.StorageProvider, out StorageProviderType storageProviderType))
            {
                LogManager.WriteLog(LogLevel.High, LogMessageType.Error, $"Provider '{config.StorageProvider}' is not supported");
                return false;
            }

            // The whole method returns false if this options update fails, and the
            // provider-specific save is then skipped.
            bool result = V6Config.GetWritable<StorageCenterOptions>()
                .TryUpdate(x => x.SetStorageProvider(storageProviderType.ToString()));

            if (result && (storageProviderType != StorageProviderType.Unknown))
            {
                result = StorageConfig.GetSource(storageProviderType)
                    .SaveConfig(config);                
            }

            return result;
        }

        /// <summary>
        /// Idempotent: if the config service already has a SharePoint encryption key, it returns
        /// success without changing anything. Otherwise it creates a key, encrypts it with the
        /// passphrase, and pushes a new SharePointConfig. An empty passphrase falls back to the
        /// registry passphrase. Save calls this at several stages and relies on the early return to
        /// avoid replacing an existing key.
        /// </summary>
        public BaseActionResult ConfigureSharePoint(string passPhrase)
        {
            _logger.LogDebug("ConfigureSharePoint Enter");
            var result = new BaseActionResult();            
            if (string.IsNullOrEmpty(passPhrase))
            {
                passPhrase = OnPremise.GetPassPhraseFromRegistry();
            }

            var spEncryptionKey = ConfigServiceHelpers.GetSharePointEncryptionKey(ConfigServiceHelpers.ConfigServerType.CSOnly);
            if (!string.IsNullOrEmpty(spEncryptionKey))
            {
                _logger.LogDebug("ConfigureSharePoint - SharePoint already configured.");
                result.IsSuccess = true;
                return result;
            }

            var newConfig = new SharePointConfig();
            // Create new key
            var encryptionKey = OnPremise.CreateEncryptionKey();
            if (string.IsNullOrEmpty(encryptionKey))
            {
                const string logMessage = "Failed to create SharePoint encryption key";
                _logger.LogError(logMessage);
                result.IsSuccess = false;
                result.Message = logMessage;
                result.ErrorCode = ErrorCodes.ConnectorConfiguration;
                return result;
            }

            // Encrypt the key
            var encryptedKey = OnPremise.EncryptKeyAES(encryptionKey, passPhrase, true);
            if (string.IsNullOrEmpty(encryptedKey))
            {
                const string logMessage = "Failed to encrypt SharePoint encryption key.";
                _logger.LogError(logMessage);
                result.IsSuccess = false;
                result.Message = logMessage;
                result.ErrorCode = ErrorCodes.ConnectorConfiguration;
                return result;
            }

            newConfig.TempData4 = encryptedKey;
            // Both flags get bool.ToString output, "True" or "False", taken from whether the zone
            // connector is enabled for the account.
            newConfig.ReadEnabled = newConfig.WriteEnabled = _accountsService.IsStorageZoneConnectorEnabled().ToString();

            if (!ConfigServiceHelpers.UpdateSharePointConfigUsingCS(newConfig))
            {
                const string logMessage = "Failed to save SharePoint Configuration Settings";
                _logger.LogError(logMessage);
                result.IsSuccess = false;
                result.Message = logMessage;
                return result;
            }

            result.IsSuccess = true;
            _logger.LogDebug("ConfigureSharePoint Exit");

            return result;
        }

        /// <summary>
        /// Checks the service account against the named domain through a domain PrincipalContext.
        /// An empty argument or any exception, such as an unreachable domain, gives false, and Save
        /// then stops before anything is written.
        /// </summary>
        private bool ValidateCicoServiceAccount(string domain, string userName, string password)
        {
            if (string.IsNullOrEmpty(domain) || string.IsNullOrEmpty(userName) || string.IsNullOrEmpty(password))
            {
                _logger.LogError("ValidateCicoServiceAccount - Invalid parameter/s");
                return false;
            }

            try
            {
                using (var context = new PrincipalContext(ContextType.Domain, domain))
                {
                    return context.ValidateCredentials(userName, password);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "ValidateCicoServiceAccount - Exception");
                return false;
            }
        }

        /// <summary>
        /// Mutates cifsConfig in place and does not save it; ConfigureCIFS persists it afterwards.
        /// When CICO is enabled, the service password is stored AES-encrypted in TempData4.
        /// CICOConfigChangeTime is stamped when the credentials differ from those stored, or when
        /// CICO is switched off after being on.
        /// </summary>
        private BaseActionResult AddCicoConfig(string passPhrase, CIFSConfig cifsConfig, bool enableCicoForCifs, string serviceAccountDomain, string serviceAccountUserName, string serviceAccountPassword)
        {
            var result = new BaseActionResult();
            if (string.IsNullOrEmpty(passPhrase) || cifsConfig == null)
            {
                _logger.LogError("AddCicoConfig - Invalid Parameter/s");
                result.IsSuccess = false;
                return result;
            }

            try
            {
                // The flag is stored as bool.ToString text and compared case-sensitively. Stored
                // "True" with enableCicoForCifs false gives true here, while stored "False" with
                // false gives false.
                var isNewConfigEnableCicoForCifs = cifsConfig.CICOforCIFSenabled != enableCicoForCifs.ToString();

                cifsConfig.CICOforCIFSenabled = enableCicoForCifs.ToString();
                if (enableCicoForCifs)
                {
                    var encryptedPassword = OnPremise.EncryptKeyAES(serviceAccountPassword, passPhrase, true);
                    if (string.IsNullOrEmpty(encryptedPassword))
                    {
                        _logger.LogError("AddCicoConfig - Encrypted Password is null or empty");
                        result.IsSuccess = false;
                        result.Message = "Could not encrypt service account credentials";
                        return result;
                    }

                    // The timestamp moves only when something changes. If domain, user and
                    // ciphertext all match what is stored, the change time stays as it was.
                    if (serviceAccountDomain != cifsConfig.ServiceAccountDomain ||
                        serviceAccountUserName != cifsConfig.ServiceAccountUserName ||
                        encryptedPassword != cifsConfig.TempData4)
                    {
                        // UtcNow is formatted with the current culture's default pattern.
                        cifsConfig.CICOConfigChangeTime = DateTime.UtcNow.ToString();
                    }

                    cifsConfig.ServiceAccountDomain = serviceAccountDomain;
                    cifsConfig.ServiceAccountUserName = serviceAccountUserName;
                    cifsConfig.TempData4 = encryptedPassword;
                }
                else if (isNewConfigEnableCicoForCifs)
                {
                    cifsConfig.CICOConfigChangeTime = DateTime.UtcNow.ToString();
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "AddCicoConfig - Could not configure Check-In Check-Out for CIFS.");
                result.IsSuccess = false;
                result.Message = "Could not configure Check-In Check-Out for CIFS";
                return result;
            }

            result.IsSuccess = true;
            return result;
        }

        /// <summary>
        /// Builds a fresh CIFSConfig whose TempData3 holds a newly generated key, encrypted with
        /// the passphrase. It leaves Config null on every failure path, so callers must check
        /// IsSuccess before using it.
        /// </summary>
        private PrepareCifsConfigResult PrepareCifsConfig(string passPhrase)
        {
            var result = new PrepareCifsConfigResult();
            if (string.IsNullOrEmpty(passPhrase))
            {
                _logger.LogError("PrepareCifsConfig - Null or empty passphrase passed");
                result.IsSuccess = false;
                result.Config = null;
                return result;
            }

            var newConfig = new CIFSConfig();
            // Create new key
            var encryptionKey = OnPremise.CreateEncryptionKey();
            if (string.IsNullOrEmpty(encryptionKey))
            {
                _logger.LogError("PrepareCifsConfig - Failed to create CIFS encryption key");
                result.IsSuccess = false;
                result.Message = "Failed to create CIFS encryption key.";
                result.Config = null;
                return result;
            }

            // Encrypt the key
            var encryptedKey = OnPremise.EncryptKeyAES(encryptionKey, passPhrase, true);
            if (string.IsNullOrEmpty(encryptedKey))
            {
                _logger.LogError("PrepareCifsConfig - Failed to encrypt CIFS encryption key.");
                result.IsSuccess = false;
                result.Message = "Failed to encrypt CIFS encryption key.";
                result.Config = null;
                return result;
            }

            newConfig.TempData3 = encryptedKey;
            newConfig.ReadEnabled = newConfig.WriteEnabled = _accountsService.IsStorageZoneConnectorEnabled().ToString();
            result.IsSuccess = true;
            result.Config = newConfig;
            return result;
        }

        /// <summary>
        /// Connectors count as configured if CIFS is enabled in options or SharePoint is enabled
        /// according to the config service. Save uses this to decide whether to push the whitelist
        /// and blacklist.
        /// </summary>
        public bool IsConnectorsConfigured()
        {
            return _ncOptions.CurrentValue.IsEnabled || OnPremise.IsSPEnabled(ConfigServiceHelpers.ConfigServerType.CSOnly);
        }

        /// <summary>
        /// Public entry that always runs the full provider approval and writes to the global
        /// preview options.
        /// </summary>
        public BaseActionResult ConfigureOwaWopiUrls(string sOwaUrl, string sExtAddress, string zoneId,
            string previewProvider = null)
        {
            return ConfigureOwaWopiUrls(
                sOwaUrl,
                sExtAddress,
                zoneId,
                previewProvider,
                () => V6Config.GetWritable<WopiServerOptions>(),
                true);
        }

        /// <summary>
        /// Runs the preflight check first and stops on failure. It then writes the options, and
        /// then the zone metadata. If the metadata write fails, the options are already updated and
        /// stay so. The WOPI URL is the external address plus "/WopiServer", so "X" becomes
        /// "X/WopiServer".
        /// </summary>
        internal BaseActionResult ConfigureOwaWopiUrls(
            string sOwaUrl,
            string sExtAddress,
            string zoneId,
            string previewProvider,
            Func<IWritableOptions<WopiServerOptions>> getWritable,
            bool approveCandidate)
        {
            var resolvedProvider = PreviewProviderConstants.ResolveProvider(previewProvider);
            // approveCandidate picks the full provider validation. Otherwise only the hosting
            // discovery document is loaded.
            var preflightResult = approveCandidate
                ? _preFlightCheckService.ValidateDiscoveryForProviderConfig(sOwaUrl, resolvedProvider)
                : _preFlightCheckService.OWATestByLoadingHostingDiscovery(sOwaUrl);
            if (!preflightResult.Success)
            {
                return ErrorActionResult(preflightResult.OWAStatusDescription);
            }

            var filePreviewsConfig = new FilePreviewsConfig()
            {
                owaUrl = sOwaUrl,
                wopiUrl = $"{sExtAddress}/WopiServer",
                previewProvider = resolvedProvider
            };

            _logger.LogInformation("ConfigureOwaWopiUrls validated configuration for provider {PreviewProvider}",
                filePreviewsConfig.previewProvider);

            // When approval ran, the approved discovery addresses are passed, with null replaced
            // by an empty array. When it did not run, null is passed so UpdateFrom gets no address
            // list.
            var ownedDiscoveryAddresses = approveCandidate
                ? (preflightResult.ApprovedDiscoveryAddresses ?? Array.Empty<string>())
                : null;
            if (!getWritable().UpdateFrom(filePreviewsConfig, ownedDiscoveryAddresses))
            {
                return ErrorActionResult("Failed to save Microsoft Office Web Apps Server Configuration Settings");
            }

            // Mirrors the three values into the zone's metadata, each entry with the flag "true",
            // so the zone record matches the local options.
            var wopiConfigParams = new ZoneStorageConfig[]
            {
                new ZoneStorageConfig("Wopi-Url", filePreviewsConfig.wopiUrl, "true"),
                new ZoneStorageConfig("Owa-Url", filePreviewsConfig.owaUrl, "true"),
                new ZoneStorageConfig("Preview-Provider", filePreviewsConfig.previewProvider, "true")
            };

            if (!_wopiHelper.UpdateZoneMetadata(zoneId, wopiConfigParams))
            {
                return ErrorActionResult("Failed to save Microsoft Office Web Apps Server Configuration Settings in DB");
            }

            return SuccessActionResult();
        }

        /// <summary>
        /// Decides whether the preview discovery settings differ from those stored. For a blank
        /// URL, it counts as a change if a server URI is stored or the resolved provider differs.
        /// Otherwise the URL is normalized and compared as a Uri, and an unparseable URL counts as
        /// a change so that it gets validated. When no URI is stored, Uri.Equals(null) is false, so
        /// any parseable URL is a change. Providers are compared ignoring case.
        /// </summary>
        internal static bool DiscoveryConfigurationChanged(
            WopiServerOptions current,
            string url,
            string provider)
        {
            if (string.IsNullOrWhiteSpace(url))
            {
                return current.OfficeOnlineServerUri != null ||
                       !string.Equals(
                           PreviewProviderConstants.ResolveProvider(provider),
                           current.PreviewProvider,
                           StringComparison.OrdinalIgnoreCase);
            }

            return !Uri.TryCreate(NormalizeDiscoveryUrl(url), UriKind.Absolute, out var normalized) ||
                   !normalized.Equals(current.OfficeOnlineServerUri) ||
                   !string.Equals(
                       PreviewProviderConstants.ResolveProvider(provider),
                       current.PreviewProvider,
                       StringComparison.OrdinalIgnoreCase);
        }

        internal static string NormalizeDiscoveryUrl(string url)
        {
            var trimmed = url.Trim();
            return trimmed.StartsWith("https://", StringComparison.OrdinalIgnoreCase) ||
                   trimmed.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                ? trimmed
                : $"https://{trimmed}";
        }

        /// <summary>
        /// Runs full approval when previews are off in the given options or the discovery settings
        /// changed. Otherwise it runs only the lighter load test. Either way it writes to the
        /// writable instance it was given.
        /// </summary>
        internal BaseActionResult ConfigureOwaWopiUrlsForSave(
            string url,
            string extAddress,
            string zoneId,
            string provider,
            IWritableOptions<WopiServerOptions> writable)
        {
            var approveCandidate = !writable.Value.IsPreviewEnabled ||
                DiscoveryConfigurationChanged(writable.Value, url, provider);
            return ConfigureOwaWopiUrls(
                url,
                extAddress,
                zoneId,
                provider,
                () => writable,
                approveCandidate);
        }

        private string GetPrimaryCSUrl(string primaryCSInput)
        {
            var primaryCS = primaryCSInput.Trim();

            var retVal = new StringBuilder();
            if (primaryCS.ToLower().StartsWith("http://") || primaryCS.ToLower().StartsWith("https://"))
            {
                retVal.Append(primaryCS);
            }
            else
            {
                retVal.AppendFormat("http://{0}", primaryCS);
            }

            if (!primaryCS.ToLower().EndsWith("/configservice") && !primaryCS.ToLower().EndsWith("/configservice/"))
            {
                if (!primaryCS.ToLower().EndsWith("/"))
                {
                    retVal.Append("/configservice/");
                }
                else
                {
                    retVal.Append("configservice/");
                }
            }

            string configAddressUrl = retVal.ToString();
            _logger.LogDebug($"GetPrimaryCSUrl -- Entered Url({primaryCS}) Formatted Url({configAddressUrl})");

            return configAddressUrl;
        }

        /// <summary>
        /// Proves the passphrase by fetching the full configuration from the config service,
        /// optionally from the given primary address. A non-null config means success. Two
        /// exception messages map to specific user errors. Anything else, including a null config,
        /// gives a generic error worded by whether a primary address was supplied.
        /// </summary>
        private BaseActionResult UpdatePassHandler(string passPhrase, string PrimaryCS = null)
        {
            _logger.LogDebug("UpdatePassHandler Enter");

            try
            {
                var config = ConfigServiceHelpers.GetAllConfigfromCS(ConfigServiceHelpers.ConfigServerType.CSOnly, true, passPhrase, PrimaryCS);
                if (config != null)
                    return SuccessActionResult();
            }
            catch (Exception caughtEx)
            {
                _logger.LogError(caughtEx, "UpdatePassHandler Exception}");

                if (caughtEx.Message == "UpdatePassphrase")
                {
                    return ErrorActionResult("The Passphrase you entered does not match the one configured for this zone. Try again.");
                }

                if (caughtEx.Message == "Not Configured")
                {
                    return ErrorActionResult("SZ is not configured");
                }
            }

            _logger.LogDebug("UpdatePassHandler Exit");

            // With no primary address, the failure is reported as a passphrase save error. With
            // one, it is reported as an unreachable primary.
            switch (string.IsNullOrEmpty(PrimaryCS))
            {
                case true:
                    return ErrorActionResult("Error Saving Passphrase");
                default:
                    return ErrorActionResult("Unable to reach the Primary Zone Controller, Please check the Configuration Address and Passphrase");
            }
        }

        /// <summary>
        /// Used when joining a zone. CheckKeysForUpdate runs first. Then the testNew entry is read
        /// from the keys file at the storage location and decrypted with the entered passphrase.
        /// The result must equal the zone id derived from the zone name, otherwise the passphrase
        /// does not match. On success the raw TestKey is returned so Save can keep it.
        /// </summary>
        private JoinUsingSCKeysValidationResult ValidateJoinUsingSCKeys(string passPhrase, string zoneName, bool multiTenant, string storageLoc, string zoneId, string storageLocationType)
        {
            _logger.LogDebug("ValidateJoinUsingSCKeys Enter");
            var result = new JoinUsingSCKeysValidationResult();
            // Join an existing zone
            if (!OnPremise.CheckKeysForUpdate(zoneId, passPhrase, storageLoc))
            {
                _logger.LogError("Could not update CheckKeysForUpdate");
                result.Message = "Could not update the configuration";                
                result.IsSuccess = false;
                return result;
            }
            _logger.LogDebug("Joining an existing zone " + zoneName);

            // Check if the keys file has the correct zone ID
            // This verifies that the user knows the correct pass phrase
            _logger.LogDebug("Check of keys file for an existing zone " + zoneName);
            result.TestKey = OnPremise.ReadKeyFromFile("testNew", storageLoc, SCKeysFileName);
            if (string.IsNullOrEmpty(result.TestKey))
            {
                _logger.LogError("Problem reading file from " + storageLoc);
                result.Message = $"Problem reading file from {storageLocationType} Location. Check if {storageLocationType} Location is correct.";
                result.IsSuccess = false;
                return result;
            }
            var decryptedKey = OnPremise.DecryptKeyAES(result.TestKey, passPhrase, true);
            // Decrypting with the wrong passphrase cannot yield the zone id, so a mismatch here is
            // reported as a wrong passphrase, not as a damaged file.
            if (decryptedKey != OnPremise.GetZoneIdFromZoneName(zoneName, multiTenant))
            {
                _logger.LogError("SCKeys file is corrupted. Zone registration failed");
                result.Message = "The Passphrase entered does not match the zone Passphrase. All the StorageZones Controllers in a zone should have the same Passphrase";
                result.IsSuccess = false;
                return result;
            }

            _logger.LogDebug("ValidateJoinUsingSCKeys Exit");
            result.IsSuccess = true;
            return result;
        }

        /// <summary>
        /// A change means a different location, a different username, or a new non-empty password.
        /// An empty password means keep the saved one. For example, the same location and user with
        /// password "" gives false, while password "p2" against a saved "p1" gives true.
        /// </summary>
        internal static bool HasStorageConnectionChanged(string storageLoc, string storageLocFromState,
            string storageUserName, string storagePassword,
            string storageUserNameFromState, string storagePasswordFromState)
        {
            return storageLoc != storageLocFromState ||
                   storageUserName != storageUserNameFromState ||
                   (!string.IsNullOrEmpty(storagePassword) && storagePassword != storagePasswordFromState);
        }

        /// <summary>
        /// A changing connection gets only a syntax check here, because the new share is connected
        /// afterwards and ValidateStorageLocation then runs the write check on it. An unchanged
        /// location gets the full Validate immediately.
        /// </summary>
        internal static StorageLocationValidationResult ValidateStoragePathBeforeConnect(
            string storageLoc,
            bool connectionChanged)
        {
            return connectionChanged
                ? StorageLocationSecurityPolicy.ValidateSyntax(storageLoc)
                : StorageLocationSecurityPolicy.Validate(storageLoc);
        }

        /// <summary>
        /// Checks the storage location and, when the connection changed, reconnects and tests it.
        /// On any failure after the connect, it switches back to the previous share and credentials
        /// before returning. On success with a username, it returns the username, the plain
        /// password and the password encrypted with the passphrase. Without a username, all three
        /// come back empty. An unchanged connection returns success after the path check alone.
        /// </summary>
        private StorageParamsValidationResult ValidateStorageParams(string storageLoc, string storageLocFromState, string storageUserName, string storagePassword, string storageUserNameFromState, string storagePasswordFromState, string passPhrase, string storageLocationType)
        {
            _logger.LogDebug("ValidateStorageParams Enter");
            var result = new StorageParamsValidationResult();

            var connectionChanged = HasStorageConnectionChanged(storageLoc, storageLocFromState,
                storageUserName, storagePassword, storageUserNameFromState, storagePasswordFromState);
            var pathValidation = ValidateStoragePathBeforeConnect(storageLoc, connectionChanged);
            if (!pathValidation.IsValid)
            {
                result.IsSuccess = false;
                result.Message = "Unsafe " + storageLocationType + " Location. " + pathValidation.Message;
                _logger.LogError("Rejected unsafe {StorageLocationType} location: {Reason}. Diagnostic: {Diagnostic}",
                    storageLocationType,
                    pathValidation.Message,
                    pathValidation.Diagnostic);
                return result;
            }

            // A new GUID in "n" format (32 hex digits) makes the test file name unique, so it
            // never overwrites an existing file in the share.
            var tempFileName = Path.Combine(storageLoc, $"{Guid.NewGuid():n}_SFTest.txt");
            // Check if UNC Path/User Name/Password is changed
            if (connectionChanged)
            {
                //First disconnecting from storage because it is possible to connect to same share more 
                // than once using different credentials. This tries to maintain a single connection to sharepath.
                var disconnectError = ConnectToStorage.disconnectFromShare(storageLoc);
                // A failed disconnect is only logged. The connect below is still tried.
                if (!string.IsNullOrEmpty(disconnectError))
                {
                    _logger.LogWarning($"Failed to disconnect from share {storageLoc}. Reason: {disconnectError}. Ignoring");
                }

                if (!string.IsNullOrEmpty(storageUserName))
                {
                    // Connecting with credentials happens only when a username is given. Without
                    // one, the share is reached under the service's own identity.
                    var validationResult = ConnectToStorage.connectToShare(storageLoc, storageUserName, storagePassword);                    
                    if (!string.IsNullOrEmpty(validationResult))
                    {
                        _logger.LogError($"Failed to connect to share {storageLoc} with user {storageUserName}. Reason: {validationResult}");
                        result.Message = validationResult + ". Check " + storageLocationType + " Configuration.";
                        // Reconnects the previously saved location with its saved credentials so
                        // that a failed edit does not leave the controller cut off from its
                        // storage.
                        var error = StorageConnectionRollback.ConnectToPreviousStorageLocation(
                            storageLocFromState,
                            storageUserNameFromState,
                            storagePasswordFromState,
                            ConnectToStorage.connectToShare);
                        if (!string.IsNullOrEmpty(error))
                        {
                            _logger.LogError($"Failed to restore connection to share {storageLocFromState} with user {storageUserNameFromState}. Reason: {error}");
                        }
                        result.IsSuccess = false;
                        return result;
                    }

                    // After connecting, a real write and delete of the test file proves the
                    // credentials have write and delete permission.
                    var iOresult = ValidateStorageLocation(tempFileName, storageLocationType);
                    if (!iOresult.IsSuccess)
                    {
                        RestorePreviousStorageConnection(storageLoc, storageLocFromState, storageUserNameFromState, storagePasswordFromState);
                        result.Message = iOresult.Message;
                        result.IsSuccess = false;
                        return result;
                    }

                    // The passphrase is checked only after the I/O test because it is needed
                    // solely to encrypt the storage password below.
                    if (string.IsNullOrEmpty(passPhrase))
                    {
                        _logger.LogError("Passphrase is empty");
                        RestorePreviousStorageConnection(storageLoc, storageLocFromState, storageUserNameFromState, storagePasswordFromState);
                        result.Message = "Passphrase cannot be empty";
                        result.IsSuccess = false;
                        return result;
                    }

                    result.StorageUserName = storageUserName;
                    result.StoragePassword = storagePassword;
                    result.StorageTempData = OnPremise.EncryptKeyAES(storagePassword, passPhrase, true);
                }
                else
                {
                    // Without credentials, only the write test runs. The stored username, password
                    // and encrypted password are cleared to empty strings.
                    var iOresult = ValidateStorageLocation(tempFileName, storageLocationType);
                    if (!iOresult.IsSuccess)
                    {
                        RestorePreviousStorageConnection(storageLoc, storageLocFromState, storageUserNameFromState, storagePasswordFromState);
                        result.Message = iOresult.Message;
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
        /// Refuses to write any key when the storage location fails the write policy.
        /// UnauthorizedAccessException is logged as critical and rethrown. Any other exception type
        /// passes through unlogged. A failed StoreKeyOnDisk is only logged, so callers get no
        /// failure signal from it.
        /// </summary>
        public void SetConfigValues(string keyName, string value, string storageLocation, string fileName)
        {
            try
            {
                StorageLocationSecurityPolicy.EnsureValidForWrite(storageLocation);
            }
            catch (UnauthorizedAccessException ex)
            {
                _logger.LogCritical(ex, "Storage Location is unsafe; configuration key write is blocked.");
                throw;
            }

            if (!OnPremise.StoreKeyOnDisk(keyName, value, storageLocation, fileName))
            {
                _logger.LogError($"Could not set the configuration file: {fileName} - Key: {keyName}.");
            }
        }

        /// <summary>
        /// Rebinds the storage center and queue server only when the hostname changed and the
        /// storage center is enabled. string.Compare is case-sensitive, so "Host1" against "host1"
        /// triggers a rebind. Both operands of &amp; are plain values, so evaluating both has no
        /// side effect.
        /// </summary>
        private BaseActionResult AddBindings(string hostnameSaved, string hostName, string extAddressFromState, string storageCenterIdFromState, string qSdkAddressFromState, bool isStorageCenterEnabled)
        {
            if (string.Compare(hostnameSaved, hostName) != 0 & isStorageCenterEnabled)
            {
                if (!ConfigServiceHelpers.UpdateStorageCenterBindingUsingCS(hostName, storageCenterIdFromState,
                    extAddressFromState))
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
        /// Acts only on the primary controller or while creating a zone. Because | does not
        /// short-circuit, IsPrimaryConfigServer runs, and logs, even when createZone is true. An
        /// enabled feature creates the queue and a disabled one deletes it, on every save.
        /// </summary>
        private void ConfigureQueue(bool createZone, bool createQueue, string queueName)
        {
            if (IsPrimaryConfigServer() | createZone)
            {
                if (createQueue)
                {
                    QueueSvcHelpers.sendQSvcRequest("createQueue", queueName, null, "upload", "upload", 0);
                }
                else
                {
                    QueueSvcHelpers.sendQSvcRequest("deleteQueue", queueName, null, null, null, 0);
                }
            }
        }

        /// <summary>
        /// Checks the form in a fixed order and returns the first failure, so the message shown
        /// always names the earliest problem. The context carries the effective flags, which during
        /// a join come from the primary's zone config rather than the form.
        /// </summary>
        private BaseActionResult ValidateParams(ParamsValidationContext context, string zoneName, string storageLoc, string storageUserName, string storagePassword, string primaryCS, AzureInfo azureInfo, S3Info s3Info)
        {
            var isAnyConnectorEnabled = context.IsCifsEnabled || context.IsSPEnabled;
            // A zone needs the storage center or at least one connector. For example, CIFS off,
            // SharePoint off and the storage center off fails here.
            if (!context.IsStorageCenterEnabled && !isAnyConnectorEnabled)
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

            // The three location checks share one storage location value. Its label depends on the
            // provider: a network share when neither cloud provider is chosen, otherwise a working
            // directory.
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

            // A password without a username is rejected. The label says "Shared Cache" for cloud
            // providers and "Network Share" otherwise.
            if (context.IsStorageCenterEnabled && string.IsNullOrEmpty(storageUserName) && !string.IsNullOrEmpty(storagePassword))
            {
                var message = (context.IsAzureEnabled || context.IsS3Enabled)
                    ? "Shared Cache Username cannot be empty if Shared Cache Password is not empty"
                    : "Network Share Username cannot be empty if Network Share Password is not empty";

                return ErrorActionResult(message);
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

            if (string.IsNullOrEmpty(primaryCS))
            {
                return ErrorActionResult("Primary Configuration Server cannot be empty");
            }

            // Connectors need a whitelist, while a blacklist is optional.
            if (isAnyConnectorEnabled && string.IsNullOrEmpty(context.WhiteList))
            {
                return ErrorActionResult("Whitelist cannot be empty.");
            }

            // Normalizes the provider once so that both the change test and the approval use the
            // same resolved value.
            if (context.IsFilePreviewingEnabled && !string.IsNullOrEmpty(context.OwaUrl))
            {
                // Validate only when the operator is changing the discovery configuration.
                var previous = V6Config.Get<WopiServerOptions>();
                var normalizedProvider = PreviewProviderConstants.ResolveProvider(context.PreviewProvider);
                if (!previous.IsPreviewEnabled ||
                    DiscoveryConfigurationChanged(previous, context.OwaUrl, normalizedProvider))
                {
                    // The URL is normalized the same way Save does later, so the server approved
                    // here is the one that is finally stored.
                    var normalizedUrl = NormalizeDiscoveryUrl(context.OwaUrl);
                    var owaResult = _preFlightCheckService.ValidateDiscoveryForProviderConfig(normalizedUrl, normalizedProvider);
                    if (!owaResult.Success)
                    {
                        return ErrorActionResult(owaResult.OWAStatusDescription);
                    }
                }
            }

            return SuccessActionResult();
        }

        /// <summary>
        /// Handles three modes. CreateZone makes this controller primary of a new zone. IsJoin
        /// attaches it to an existing zone. A saved storage center id means an existing controller
        /// is being updated. Flow: basic checks, primary address resolution, a join's zone
        /// settings, ValidateParams, storage checks, the IIS check, the mode-specific work,
        /// passphrase persistence, storage center/connector/ICAP/preview settings, the config push
        /// and uploader config, then folders, queues, connectors, bindings, the encryption flag and
        /// a registry refresh. The SaveResult returned carries the normalized values the caller
        /// should keep.
        /// </summary>
        public BaseActionResult Save(SaveConfigContext context)
        {
            // This label appears in every storage-related message: "Shared Cache" for a cloud
            // provider, "Network Share" otherwise.
            var storageLocationType = (context.IsAzureEnabled || context.IsS3Enabled) ? "Shared Cache" : "Network Share";

            var passphrase = context.Passphrase;
            var zoneName = context.ZoneName.Trim();
            var extAddressSaved = context.ExtAddressSaved;
            // Trailing slashes are dropped before NormalizeSecureUrl, so "X/" and "X" produce the
            // same stored address and the same binding URLs.
            var extAddressFromState = OnPremise.NormalizeSecureUrl(context.ExtAddress.Trim().TrimEnd('/'));
            var hostnameSaved = context.HostNameSaved;
            var hostName = context.HostName.Trim();
            // Trailing backslashes are removed, so "\\srv\share\" becomes "\\srv\share". This
            // keeps comparisons with the saved location and Path.Combine consistent.
            var storageLocFromState = context.StorageLocation.Trim().TrimEnd('\\');
            var storageUserName = context.StorageUserName.Trim();
            var storagePassword = context.StoragePassword;
            // Cloud fields of a provider that is not selected are blanked, so ValidateParams and
            // the uploader config never see stale credentials.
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
            var primaryCSsSaved = context.PrimaryCSSaved;
            var storageCenterIdFromState = context.StorageCenterIdSaved;
            var owaUrlFromState = context.OwaUrlSaved;
            var szcp = context.StorageCenterConfig;
            var multiTenant = context.IsMultiTenant;

            StorageZoneConfig szConfig = null;
            var storageLocationChanged = false;
            var encryptedKey = string.Empty;
            var testKey = string.Empty;
            var encryptedTestKey = string.Empty;
            var metaEncryptedKey = string.Empty;
            var encryptionSettings = string.Empty;
            var storageUserNameFromState = context.StorageUserNameSaved;
            var storagePasswordFromState = context.StoragePasswordSaved;

            // The complexity rule is enforced here only when creating or joining. A passphrase
            // change on an existing controller is checked inside UpdatePassphrase.
            if (context.CreateZone || context.IsJoin)
            {
                if (!_configServiceUtility.ValidatePassphraseForMinRequirement(passphrase))
                {
                    return ErrorActionResult("Passphrases must be at least 8 characters and include at least 1 upper case letter, 1 lower case letter, 1 number, and 1 special character.");
                }
            }

            if (!context.CreateZone && string.IsNullOrEmpty(context.PrimaryCS.Trim()))
            {
                return ErrorActionResult("Primary Zone Controller cannot be empty");
            }                        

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
                return ErrorActionResult(
                    "Please specify a valid Office Online (formerly known as Office Web Apps) URL for file previews or editing.");
            }

            if (isCifsEnabled)
            {
                if (context.EnableCicoForCifs)
                {
                    // The CICO service account is validated against the domain before anything is
                    // written, so a bad account stops Save with no side effects.
                    if (!ValidateCicoServiceAccount(context.ServiceAccountDomain, context.ServiceAccountUserName, context.ServiceAccountPassword))
                    {
                        return ErrorActionResult("Could not validate CICO for CIFS Service Account credentials");
                    }
                }
            }

            var storageOptions = V6Config.GetWritable<StorageCenterOptions>();
            var primaryCS =  context.CreateZone ? storageOptions.Value.ConfigServiceUrl : GetPrimaryCSUrl(context.PrimaryCS);
            primaryCS = primaryCS.TrimEnd('/') + "/";

            if (szcp == null)
                szcp = new StorageCenterConfig();

            if (context.IsJoin)
            {
                // Joining pulls the zone's settings from the primary with the entered passphrase.
                // Its storage location, credentials and feature flags then replace the form
                // values, so a secondary follows the zone rather than its own form.
                szConfig = ConfigServiceHelpers.GetAllConfigfromCS(ConfigServiceHelpers.ConfigServerType.CSOnly, false, passphrase, primaryCS);
                if (szConfig == null)
                {
                    return ErrorActionResult(
                        $"Unable to get the config settings from the Primary Zone Controller. Please check the Primary Zone Controller Address ({primaryCS}) and Passphrase");
                }

                var isMultiTenant = false;
                // An unparseable flag leaves isMultiTenant false, so the primary is treated as
                // single tenant.
                bool.TryParse(szConfig.ZoneConfig.IsMultiTenant, out isMultiTenant);
                // The local tenancy mode must match the primary's. A mismatch cannot be repaired
                // by configuration, hence the reinstall advice.
                if (Configuration.IsMultiTenant != isMultiTenant)
                {
                    string message = isMultiTenant
                        ? "Unable to join zone; the Primary Zone Controller is multitenant, but this Secondary Zone Controller is not. Please reinstall this Zone Controller as multitenant, or join a single tenant zone"
                        : "Unable to join zone; the Primary Zone Controller is single tenant, but this Secondary Zone Controller is not. Please reinstall this Zone Controller as single tenant, or join a multitenant zone";
                    return ErrorActionResult(message);
                }

                storageLocFromState = szConfig.ZoneConfig.StorageLocation;
                storageUserName = szConfig.ZoneConfig.StorageUserName;
                if (!string.IsNullOrEmpty(szConfig.ZoneConfig.StorageTempData))
                {
                    // The storage password travels encrypted with the zone passphrase, so
                    // decrypting it with the entered passphrase also depends on that passphrase
                    // being right.
                    storagePassword = OnPremise.DecryptKeyAES(szConfig.ZoneConfig.StorageTempData, passphrase, true);
                }

                // Flags are strings compared to "true" ignoring case. Any other text disables the
                // feature.
                isStorageCenterEnabled = szConfig.ZoneConfig.StorageCenterEnabled.ToLower() == "true";
                isSPEnabled = szConfig.ZoneConfig.SPEnabled.ToLower() == "true";
                isCifsEnabled = szConfig.ZoneConfig.CIFSEnabled.ToLower() == "true";
            }

            var validationContext = new ParamsValidationContext
            {
                IsStorageCenterEnabled = isStorageCenterEnabled,
                IsAzureEnabled = context.IsAzureEnabled,
                IsS3Enabled = context.IsS3Enabled,
                IsCifsEnabled = isCifsEnabled,
                IsSPEnabled = isSPEnabled,
                IsFilePreviewingEnabled = context.IsFilePreviewingEnabled,
                CreateZone = context.CreateZone,
                Hostname = hostName,
                ExtAddress = extAddressFromState,
                QSdkAddress = context.QSdkAddress,
                WhiteList = context.WhiteList,
                OwaWopi = context.OwaWopi,
                OwaUrl = context.OwaUrl,
                PreviewProvider = context.PreviewProvider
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

            var paramsValidationResult = ValidateParams(validationContext, zoneName, storageLocFromState, storageUserName, storagePassword, primaryCS, azureInfo, s3Info);
            if (!paramsValidationResult.IsSuccess)
            {
                return paramsValidationResult;
            }

            // Storage checks run only when the storage center is enabled. Cloud credentials are
            // listed again and the chosen container or bucket must appear in the list, so a name
            // typed after validation is still verified.
            if (isStorageCenterEnabled)
            {
                if (context.IsAzureEnabled)
                {
                    var validationResult = GetAzureContainerList(azureAccountName, azureSecretKey);
                    // IsSuccess is tested first, and short-circuiting means ContainerNames is read
                    // only after a successful listing.
                    if (!validationResult.IsSuccess || !validationResult.ContainerNames.Contains(azureContainerName))
                    {
                        return ErrorActionResult("Please validate Windows Azure credentials", "", ErrorCodes.WindowsAzureCredentialsValidation);
                    }
                }

                if (context.IsS3Enabled)
                {
                    var validationResult = GetS3BucketList(s3AccessKey, s3SecretKey);
                    if (!validationResult.IsSuccess || !validationResult.BucketNames.Contains(s3BucketName))
                    {
                        return ErrorActionResult("Please validate Amazon S3 credentials", "", ErrorCodes.AmazonS3CredentialsValidation);
                    }
                }

                // On a controller that already has a storage center id, the registry passphrase
                // replaces the entered one unless the passphrase is being changed. The storage
                // password is then encrypted with the passphrase already in use.
                if (!string.IsNullOrEmpty(V6Config.Get<StorageCenterOptions>().StorageCenterId))
                {
                    if (!context.ChangePassphrase)
                    {
                        passphrase = OnPremise.GetPassPhraseFromRegistry();
                    }
                }

                // The location is compared with the saved location and the credentials with the
                // saved credentials, so only a real change triggers a reconnect and test write.
                var storageParamsValidationResult = ValidateStorageParams(storageLocFromState, storageLocationSaved, storageUserName, storagePassword, context.StorageUserNameSaved, context.StoragePasswordSaved, passphrase, storageLocationType);
                if (!storageParamsValidationResult.IsSuccess)
                {
                    return storageParamsValidationResult;
                }

                storageUserNameFromState = storageParamsValidationResult.StorageUserName;
                storagePasswordFromState = storageParamsValidationResult.StoragePassword;

                szcp.StorageTempData = storageParamsValidationResult.StorageTempData;
                szcp.StorageUserName = storageParamsValidationResult.StorageUserName;
                // A changed location is recorded so that storage folders are created for it near
                // the end of Save.
                if (storageLocFromState != storageLocationSaved)
                {                    
                    storageLocationChanged = true;
                    storageLocationSaved = storageLocFromState;
                    szcp.StorageLocation = storageLocFromState;
                }
            }

            // | binds tighter than &&, so this reads as "(CIFS or SharePoint) and no IIS
            // authentication". ValidateIISAuth therefore runs only when a connector is on.
            if (isCifsEnabled | isSPEnabled && !ValidateIISAuth())
            {
                var message = "StorageZone Connectors requires Windows Authentication or Basic Authentication components for IIS. Please install these components and try again.";
                return ErrorActionResult(message);
            }

            if (!context.CreateZone)
            {
                // A new primary address is first proven by fetching its config with the
                // passphrase. Only then is it saved, so an unreachable address is never stored.
                if (primaryCS != primaryCSsSaved)
                {
                    szConfig = ConfigServiceHelpers.GetAllConfigfromCS(ConfigServiceHelpers.ConfigServerType.CSOnly, false, passphrase, primaryCS);
                    if (szConfig == null)
                    {
                        return ErrorActionResult("Unable to get config settings from the Primary Zone Controller, Please check the Configuration Address( " + primaryCS + " ) and Passphrase");
                    }
                    if (!storageOptions.TryUpdate(x => x.SetPrimaryConfigServiceUrl(primaryCS)))
                    {
                        return ErrorActionResult("Error saving Primary Zone Controller details to registry");
                    }

                    primaryCSsSaved = primaryCS;
                }                
            }

            // Update of an existing controller. zoneName reverts to the saved name, so the zone
            // cannot be renamed through this path.
            if (!string.IsNullOrEmpty(storageCenterIdFromState))
            {
                // Update passphrase                    
                zoneName = context.ZoneNameSaved;
                var secretsReEncrypted = false;
                // UpdatePassphrase runs only when the storage center is configured. It fills the
                // re-encrypted key file entries through the ref locals. secretsReEncrypted records
                // that it already re-encrypted TempData2 and StorageTempData, so the block further
                // down does not encrypt them a second time.
                if (OnPremise.IsStorageCenterConfigured(ConfigServiceHelpers.ConfigServerType.CSOnly))
                {
                    var result = UpdatePassphrase(szcp, storageLocFromState, passphrase, context.PassphraseSaved, context.ChangePassphrase, storageLocationType, context.ZoneIdSaved, ref testKey, ref encryptedTestKey,
                        ref encryptedKey, ref metaEncryptedKey, ref encryptionSettings);
                    if (!result.IsSuccess)
                    {
                        return result;
                    }
                    secretsReEncrypted = context.ChangePassphrase;
                }

                // Make sure Storage Center is configured above                    
                if (OnPremise.IsStorageCenterEnabled() &&
                    OnPremise.IsStorageCenterConfigured(ConfigServiceHelpers.ConfigServerType.CSOnly) ||
                    OnPremise.IsExternalAddressChanged(extAddressSaved, extAddressFromState))
                {
                    // Reached when the storage center is both enabled and configured, or when the
                    // external address changed. && binds tighter than ||, so an address change
                    // alone is enough.
                    _logger.LogDebug("Updating existing StorageZones Controller");
                    if (!OnPremise.UpdateStorageCenter(storageCenterIdFromState, context.ZoneIdSaved, extAddressFromState, hostName))
                    {
                        return ErrorActionResult(OnPremise.lastErrorMsg, "Failed to update StorageZones Controller");
                    }

                    // The new key file entries are written only after UpdatePassHandler accepts
                    // the saved passphrase. A rejected old passphrase therefore leaves SCKeys.txt
                    // untouched. The four writes stop at the first failure.
                    if (context.ChangePassphrase && OnPremise.IsStorageCenterConfigured(ConfigServiceHelpers.ConfigServerType.CSOnly))
                    {
                        var result = UpdatePassHandler(context.PassphraseSaved);
                        if (result.IsSuccess)
                        {
                            if (!OnPremise.StoreKeyOnDisk("SCData1", encryptedKey, storageLocFromState, SCKeysFileName) ||
                                !OnPremise.StoreKeyOnDisk("testNew", encryptedTestKey, storageLocFromState, SCKeysFileName) ||
                                !OnPremise.StoreKeyOnDisk("SCData5", encryptionSettings, storageLocFromState, SCKeysFileName) ||
                                !OnPremise.StoreKeyOnDisk("SCData4", metaEncryptedKey, storageLocFromState, SCKeysFileName))
                            {
                                return ErrorActionResult("Could not modify the configuration file: 'SCKeys.txt'.");
                            }
                        }
                        else
                        {
                            return result;
                        }
                    }
                }

                // Persists the new passphrase protected by PlatformEncryption as TempData1. If
                // UpdatePassphrase did not already re-encrypt the config's secrets, it decrypts
                // them with the old passphrase and encrypts them with the new one here. An
                // exception is logged and Save continues.
                if (context.ChangePassphrase || context.CreateZone)
                {
                    if (!string.IsNullOrEmpty(passphrase))
                    {
                        var result = UpdatePassHandler(context.PassphraseSaved);
                        if (result.IsSuccess)
                        {
                            try
                            {
                                var encryptedPassPhrase = PlatformEncryption.ProtectBase64(passphrase);
                                if (!storageOptions.TryUpdate(x => x.SetTempData1(encryptedPassPhrase)))
                                {
                                    return ErrorActionResult("Failed to save Passphrase");
                                }

                                if (szcp != null && !secretsReEncrypted)
                                {
                                    if (!string.IsNullOrEmpty(szcp.TempData2))
                                    {
                                        var plainTempData2 = OnPremise.DecryptKeyAES(szcp.TempData2, context.PassphraseSaved, true);
                                        szcp.TempData2 = OnPremise.EncryptKeyAES(plainTempData2, passphrase, true);
                                    }

                                    if (!string.IsNullOrEmpty(szcp.StorageTempData))
                                    {
                                        var plainStorageTempData = OnPremise.DecryptKeyAES(szcp.StorageTempData, context.PassphraseSaved, true);
                                        szcp.StorageTempData = OnPremise.EncryptKeyAES(plainStorageTempData, passphrase, true);
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                _logger.LogError(ex, "Problem Encrypting the data");
                            }
                        }
                        else
                        {
                            return result;
                        }
                    }
                }

                var zoneId = V6Config.Get<StorageCenterOptions>().ZoneId;
                // Later steps take the passphrase through GetPassPhraseFromRegistry rather than
                // from the form, so features are configured with the stored value.
                passphrase = OnPremise.GetPassPhraseFromRegistry();
                 
                // Applies feature toggles against the current state. The ref key locals let any
                // newly created SCKeys entries flow back.
                var featuresResult = HandleFeaturesSelection(szcp, storageLocFromState, passphrase, zoneName, zoneId, isCifsEnabled, isSPEnabled,
                    context.IsEncryptionEnabled, isStorageCenterEnabled, context.IsAzureEnabled, context.IsS3Enabled,
                    context.EnableCicoForCifs, context.ServiceAccountDomain, context.ServiceAccountUserName, context.ServiceAccountPassword,
                    context.IsFilePreviewingEnabled, context.IsFileEditingEnabled, context.OwaUrl, extAddressFromState, context.PreviewProvider,
                    ref encryptedKey, ref testKey, ref metaEncryptedKey, ref encryptionSettings);

                if (!featuresResult.IsSuccess)
                {
                    return featuresResult;
                }

                szcp.MeldaRixUrl = _meldaRixAuthService.GetMeldaRixUrl();
            }
            else
            {
                // A controller without a storage center id is being created or joined, and both
                // need a passphrase to encrypt keys.
                if (string.IsNullOrEmpty(passphrase))
                {
                    return ErrorActionResult("Passphrase cannot be empty", "", ErrorCodes.ZoneCreation);
                }

                // Azure takes precedence if both cloud flags are set. Neither set means Unknown,
                // the network share case.
                var storageType = StorageProviderType.Unknown;
                if (context.IsAzureEnabled)
                {
                    storageType = StorageProviderType.Azure;
                }
                else if(context.IsS3Enabled)
                {
                    storageType = StorageProviderType.S3;
                }

                // Create new zone if user checked that option
                if (context.CreateZone)
                {
                    // New zone. The keys file path must contain no invalid path character, and the
                    // file must not exist yet, so a location already holding another zone's keys
                    // is never overwritten.
                    if (isStorageCenterEnabled)
                    {
                        // Every invalid path character is escaped into a single character class,
                        // so one match anywhere in the path rejects it.
                        var storageRegex = new Regex("[" + Regex.Escape(new string(Path.GetInvalidPathChars())) + "]");
                        var keyFilePath = Path.Combine(storageLocFromState, SCKeysFileName);
                        if (storageRegex.IsMatch(keyFilePath))
                        {
                            return ErrorActionResult($"Can not create a new storage zone. The file path is invalid: '{storageLocFromState}'.", "", ErrorCodes.ZoneCreation);
                        }

                        if (File.Exists(keyFilePath))
                        {
                            return ErrorActionResult($"Can not create a new storage zone. The keys file already exists at location: '{storageLocFromState}'. Please specify another location.", "", ErrorCodes.ZoneCreation);
                        }
                    }

                    _logger.LogDebug("Creating a new zone " + zoneName);
                    // The false in the join position creates a new zone. CreateOrJoinZone fills
                    // storageCenterIdFromState and szcp by ref, and the zone id is read from szcp
                    // below.
                    if (!OnPremise.CreateOrJoinZone(ref storageCenterIdFromState, zoneName, multiTenant, extAddressFromState, hostName, false, false, passphrase, ref szcp,
                        isStorageCenterEnabled, storageType, isCifsEnabled, isSPEnabled, context.IsFilePreviewingEnabled, context.IsFileEditingEnabled))
                    {
                        return ErrorActionResult("Failed to create zone " + zoneName + ": " + OnPremise.lastErrorMsg, "", ErrorCodes.ZoneCreation);
                    }

                    var zoneId = szcp.ZoneID;
                    if (string.IsNullOrEmpty(zoneId))
                    {
                        return ErrorActionResult("Failed to read ZoneID from the registry.", "", ErrorCodes.ZoneCreation);
                    }

                    if (isStorageCenterEnabled)
                    {
                        _logger.LogDebug("Creating a new Encryption Key for " + zoneName);
                        // metaEncryptedKey is still its initial empty string here, so the SCData4
                        // entry is written from that value.
                        var result1 = ConfigureSCKeys(storageLocFromState, passphrase, zoneName, zoneId, context.IsEncryptionEnabled, ref encryptedKey,
                            ref testKey, ref metaEncryptedKey, ref encryptionSettings);

                        if (!result1.IsSuccess)
                        {
                            return result1;
                        }
                    }

                    // Marks this controller primary and sets the primary address to its own config
                    // service URL. The multitenant flag is set only for multitenant installs. The
                    // || chain stops at the first failed update.
                    var storageCenterUrl = storageOptions.Value.ConfigServiceUrl;
                    if (!storageOptions.TryUpdate(x => x.SetIsPrimaryConfigServer(true)) || !storageOptions.TryUpdate(x => x.SetPrimaryConfigServiceUrl(storageCenterUrl)) ||
                        (multiTenant && !storageOptions.TryUpdate(x => x.SetIsMultitenant(true))))
                    {
                        return ErrorActionResult("Failed to save Primary Zone Controller details in the configuration.",
                            "", ErrorCodes.ZoneCreation);
                    }
                    primaryCSsSaved = storageOptions.Value.ConfigServiceUrl;

                    szcp.MeldaRixUrl = _meldaRixAuthService.GetMeldaRixUrl();
                    if (isStorageCenterEnabled)
                    {
                        szcp.StorageLocation = storageLocFromState;
                        if (!string.IsNullOrEmpty(storagePassword))
                        {
                            szcp.StorageTempData = OnPremise.EncryptKeyAES(storagePassword, passphrase, true);
                        }

                        szcp.StorageUserName = storageUserName;
                    }

                    // The connectors are set up here and again in the shared section below.
                    // ConfigureSharePoint returns early once a key exists and ConfigureCIFS reuses
                    // a stored key, so the repeat keeps the same keys.
                    if (isCifsEnabled)
                    {
                        var result1 = ConfigureCIFS(passphrase, context.EnableCicoForCifs, context.ServiceAccountDomain, context.ServiceAccountUserName, context.ServiceAccountPassword);
                        if (!result1.IsSuccess)
                        {
                            return result1;
                        }
                    }
                    
                    if (isSPEnabled)
                    {
                        var result1 = ConfigureSharePoint(passphrase);
                        if (!result1.IsSuccess)
                        {
                            return result1;
                        }
                    }
                }
                // Join existing zone                    
                else if (context.IsJoin) 
                {
                    // Join. The passphrase is first proven against the given primary. This
                    // controller is then marked secondary with that primary's address, before the
                    // keys file is checked.
                    var result = UpdatePassHandler(context.PassphraseSaved, primaryCS);                    
                    if (!result.IsSuccess)
                    {
                        return result;
                    }

                    zoneName = context.ZoneNameSelected;
                    // The zone id comes from the selected zone name and tenancy mode.
                    // ValidateJoinUsingSCKeys compares the decrypted test key with the same
                    // derivation.
                    var zoneId = OnPremise.GetZoneIdFromZoneName(zoneName, multiTenant);
                    if (!storageOptions.TryUpdate(x => x.SetIsPrimaryConfigServer(false)))
                    {
                        return ErrorActionResult("Failed to save the isPrimaryConfigServer details in the configuration.",
                            "", ErrorCodes.JoinZone);
                    }                        
                    if (!storageOptions.TryUpdate(x => x.SetPrimaryConfigServiceUrl(primaryCS)))
                    {
                        return ErrorActionResult("Failed to save Primary Zone Controller details in the configuration.",
                            "", ErrorCodes.JoinZone);
                    }                                            

                    if (isStorageCenterEnabled)
                    {
                        var validationResult = ValidateJoinUsingSCKeys(passphrase, zoneName, multiTenant, storageLocFromState, zoneId, storageLocationType);
                        if (!validationResult.IsSuccess)
                        {
                            return validationResult;
                        }
                        // Keeps the raw testNew ciphertext from the keys file.
                        testKey = validationResult.TestKey;
                    }

                    // Create\Join the storage zone
                    if (!OnPremise.CreateOrJoinZone(ref storageCenterIdFromState, zoneName, multiTenant, extAddressFromState, hostName, true, false, passphrase, ref szcp,
                        isStorageCenterEnabled, storageType, isCifsEnabled, isSPEnabled, context.IsFilePreviewingEnabled, context.IsFileEditingEnabled))
                    {
                        return ErrorActionResult("Failed to join zone '" + zoneName + "': " + OnPremise.lastErrorMsg);
                    }
                                        
                    if (passphrase == string.Empty)
                    {
                        return ErrorActionResult("Passphrase is empty", "Invalid Param - Passphrase is empty");
                    }
                    try
                    {
                        // The passphrase is stored protected by PlatformEncryption. A protection
                        // exception is logged and the join goes on without it.
                        var encryptedPassPhrase = PlatformEncryption.ProtectBase64(passphrase);
                        if (!storageOptions.TryUpdate(x => x.SetTempData1(encryptedPassPhrase)))
                        {
                            return ErrorActionResult("Failed to save PassPhrase");
                        }
                           
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, "Problem Encrypting the data");
                    }
                    
                    if (isCifsEnabled)
                    {
                        var result1 = ConfigureCIFS(passphrase, context.EnableCicoForCifs, context.ServiceAccountDomain, context.ServiceAccountUserName, context.ServiceAccountPassword);
                        if (!result1.IsSuccess)
                        {
                            return result1;
                        }
                    }
                    
                    if (isSPEnabled)
                    {
                        var result1 = ConfigureSharePoint(passphrase);
                        if (!result1.IsSuccess)
                        {
                            return result1;
                        }
                    }
                }

                // Shared by create and join: the auth service URL and storage credentials go into
                // szcp. The storage password is encrypted with the passphrase and left as before
                // when empty.
                szcp.MeldaRixUrl = _meldaRixAuthService.GetMeldaRixUrl();
                if (isStorageCenterEnabled)
                {
                    if (!string.IsNullOrEmpty(storagePassword))
                    {
                        szcp.StorageTempData = OnPremise.EncryptKeyAES(storagePassword, passphrase, true);
                    }

                    szcp.StorageUserName = storageUserName;
                    szcp.StorageLocation = storageLocFromState;
                }
            }

            // Runs for a passphrase change, or for a create with a passphrase, after the
            // mode-specific code, so it writes the final passphrase as TempData1 even when an
            // earlier block already did.
            if (context.ChangePassphrase || (context.CreateZone && !string.IsNullOrEmpty(passphrase)))
            {
                try
                {
                    var encryptedPassPhrase = PlatformEncryption.ProtectBase64(passphrase);
                    if (!storageOptions.TryUpdate(x => x.SetTempData1(encryptedPassPhrase)))
                    {
                        return ErrorActionResult("Failed to save PassPhrase");
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Problem Encrypting the data");
                }
            }           

            // Storage center section. The bindings always use the final host, storage center id
            // and external address.
            if (isStorageCenterEnabled)
            {
                szcp.StorageLocation = storageLocFromState;

                if (!ConfigServiceHelpers.UpdateStorageCenterBindingUsingCS(hostName, storageCenterIdFromState, extAddressFromState)
                )
                {
                    return ErrorActionResult("Failed to save StorageCenter Binding");
                }

                if (!ConfigServiceHelpers.UpdateQueueServerBindingUsingCS(hostName, storageCenterIdFromState, extAddressFromState, context.QSdkAddress))
                {
                    return ErrorActionResult("Failed to save QueueServer Binding");
                }
                                
                if (context.EnableOnPremPreviews)
                {
                    _logger.LogDebug($"EnableOnPremPreviews: {context.EnableOnPremPreviews}");

                    // normalize discovery-url
                    owaUrlFromState = NormalizeDiscoveryUrl(context.OwaUrl);

                    if (!string.IsNullOrEmpty(owaUrlFromState))
                    {
                        var wopiStorage = V6Config.GetWritable<WopiServerOptions>();
                        // ConfigureOwaWopiUrlsForSave decides from the current global options
                        // whether to run the full provider approval or the lighter discovery load.
                        var result = ConfigureOwaWopiUrlsForSave(owaUrlFromState, extAddressFromState, szcp.ZoneID,
                            context.PreviewProvider, wopiStorage);
                        if (!result.IsSuccess)
                        {
                            return result;
                        }
                    }
                    else
                    {
                        return ErrorActionResult("Microsoft Office Web Apps Server URL cannot be empty");
                    }                    
                }
                else if (!context.IsJoin)
                {
                    // With previews off, except when joining, the preview server URL is cleared
                    // but the WOPI URL is kept. A failed options write is only logged, and the
                    // metadata update runs only after a successful write.
                    var owaWopiModel = new FilePreviewsConfig
                    {
                        owaUrl = string.Empty,
                        wopiUrl = $"{extAddressFromState.TrimEnd('/')}/WopiServer"
                    };

                    if (!V6Config.GetWritable<WopiServerOptions>().UpdateFrom(owaWopiModel))
                    {
                        _logger.LogError("Failed to save Wopi Url in registry");
                    }
                    else
                    {
                        var wopiConfigParams = new ZoneStorageConfig[]
                        {
                            new ZoneStorageConfig("Wopi-Url", owaWopiModel.wopiUrl, "true"),
                        };

                        _wopiHelper.UpdateZoneMetadata(szcp.ZoneID, wopiConfigParams);
                    }
                }

                szcp.StorageCenterEnabled = "true";
            }
            else
            {
                szcp.StorageCenterEnabled = "false";
            }

            // CIFS is configured through ConfigureCIFS, which reuses a stored key, and its binding
            // uses the default URL from the connector options.
            if (isCifsEnabled)
            {
                var result = ConfigureCIFS(passphrase, context.EnableCicoForCifs, context.ServiceAccountDomain, context.ServiceAccountUserName, context.ServiceAccountPassword);
                if (!result.IsSuccess)
                {
                    return result;
                }

                var defaultNcUrl = _ncOptions.CurrentValue.DefaultUrl;
                if (!ConfigServiceHelpers.UpdateCIFSConnectorBindingUsingCS(hostName, storageCenterIdFromState, extAddressFromState, defaultNcUrl))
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
                var result = ConfigureSharePoint(passphrase);
                if (!result.IsSuccess)
                {
                    return result;
                }

                var defaultSpUrl = _spOptions.CurrentValue.DefaultUrl;
                if (!ConfigServiceHelpers.UpdateSPConnectorBindingUsingCS(hostName, storageCenterIdFromState, extAddressFromState, defaultSpUrl))
                {
                    return ErrorActionResult("Failed to save SharePoint Binding");
                }

                szcp.SPEnabled = "true";
            }
            else
            {
                szcp.SPEnabled = "false";
            }

            // DLP and antivirus each store a flag and URL. When a feature is off its URL is
            // cleared. ToString().ToLower() gives "true"/"false", the same text as the literals
            // used for DLP.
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

            szcp.AVEnabled = context.EnableAV.ToString().ToLower();
            szcp.ICAPAVURL = context.EnableAV ? context.IcapAVUrl : string.Empty;

            // Preview and editing flags are saved in szcp as "true"/"false" text.
            szcp.OnPremPreviewEnabled = context.EnableOnPremPreviews ? "true" : "false";
            szcp.OnPremEditingEnabled = context.EnableOnPremEditing ? "true" : "false";

            // The config is pushed only by a primary that is not joining. If the push fails, the
            // new storage center is deleted, and the new zone too when creating, so a failed
            // create leaves no half-registered zone.
            if (!context.IsJoin && IsPrimaryConfigServer() && !ConfigServiceHelpers.UpdateConfigUsingCS(szcp))
            {
                if (context.CreateZone || context.IsJoin)
                {
                    _logger.LogError("Failed to save StorageCenter Config Settings:: Deleting StorageCenter");
                    OnPremise.DeleteStorageCenter(storageCenterIdFromState);

                    if (context.CreateZone)
                    {
                        _logger.LogError("Failed to save StorageCenter Config Settings:: Deleting StorageZone");
                        OnPremise.DeleteZone(V6Config.Get<StorageCenterOptions>().ZoneId);
                    }
                }

                return ErrorActionResult("Failed to save StorageCenter Configuration Settings");
            }
            
            // StorageCenterEnabled was set to "true" or "false" above, so bool.Parse always
            // succeeds here.
            storageOptions.TryUpdate(x => x.SetIsEnabled(bool.Parse(szcp.StorageCenterEnabled)));

            // Cloud uploader settings. A secondary reuses the zone's config from the config
            // service, or Unknown if none is found. The primary builds it from the chosen
            // provider, with the secret values encrypted by the passphrase; the Azure account name
            // is the only one stored in clear.
            if (szcp.StorageCenterEnabled == "true")
            {
                CloudStorageUploaderConfig config = null;
                if (!IsPrimaryConfigServer())
                {
                    // If this is not primary storage zone then PS update cloud config on CS
                    config = ConfigServiceHelpers.GetCloudStorageUploaderServiceConfig(ConfigServiceHelpers.ConfigServerType.CSOnly, true);
                    if (config == null)
                    {
                        config = new CloudStorageUploaderConfig {StorageProvider = StorageProviderType.Unknown.ToString()};
                    }
                }
                else
                {
                    var type = context.StorageProviderTypeSelected;
                    config = new CloudStorageUploaderConfig { StorageProvider = type.ToString()};

                    if (type == StorageProviderType.Azure)
                    {
                        config.AzureAccountName = azureAccountName;
                        config.AzureSecretKey = OnPremise.EncryptKeyAES(azureSecretKey, passphrase, true);
                        config.AzureContainerName = OnPremise.EncryptKeyAES(azureContainerName, passphrase, true);
                    }
                    else if(type == StorageProviderType.S3)
                    {
                        config.S3AccessKey = OnPremise.EncryptKeyAES(s3AccessKey, passphrase, true);
                        config.S3SecretKey = OnPremise.EncryptKeyAES(s3SecretKey, passphrase, true);
                        config.S3ContainerName = OnPremise.EncryptKeyAES(s3BucketName, passphrase, true);
                    }
                }

                var result = SetStorageSpecificRegistryValues(config);
                if (!result.IsSuccess)
                {
                    return result;
                }
            }

            // A joining controller writes its config to the local registry. On failure the
            // just-created storage center is deleted.
            if (context.IsJoin && !ConfigServiceHelpers.UpdateSCConfigRegistry(szcp))
            {
                _logger.LogError("Failed to save StorageCenter Config Settings:: Deleting StorageCenter");
                OnPremise.DeleteStorageCenter(storageCenterIdFromState);
                return ErrorActionResult("Failed to save StorageCenter Configuration Settings");
            }

            if (isStorageCenterEnabled)
            {
                // Only create folders if zone was newly created or user changed the storage location
                if (storageLocationChanged || context.CreateZone)
                {
                    // Folders and system queues are created only by a controller that is not
                    // joining, because a joined zone's location already has them.
                    if (!context.IsJoin)
                    {
                        OnPremise.CreateSystemQueues();
                        if (!OnPremise.CreateStorageFolders(storageLocFromState))
                        {
                            return ErrorActionResult("Failed to create storage folders");
                        }                        
                    }
                }
            }

            // Each call creates the feature's fixed queue when the feature is enabled and deletes
            // it when disabled. This happens only on the primary or while creating a zone.
            ConfigureQueue(context.CreateZone, context.EnableDlp, "B86DF0CF-0D75-42DD-ACC2-F03E8FAAAD75");
            ConfigureQueue(context.CreateZone, context.EnableAV, "914DF171-825A-4E0A-B622-384C0778386F");
            
            if (!context.IsJoin && IsConnectorsConfigured())
            {
                ConfigureConnectors(whiteList, blackList);
            }

            // AddBindings rebinds again only when the hostname differs from the saved one.
            var bindingsResult = AddBindings(hostnameSaved, hostName, extAddressFromState, storageCenterIdFromState, context.QSdkAddress, isStorageCenterEnabled);
            if (!bindingsResult.IsSuccess)
            {
                return bindingsResult;
            }

            if (isStorageCenterEnabled)
            {
                // Only the primary writes the encryption flag into the storage location, so the
                // setting is shared across the zone. It is written on create, or when
                // EnableEncryption equals IsEncrDisabled(), as with encryption requested while
                // currently disabled.
                if (IsPrimaryConfigServer())
                {
                    // If the user selected the option to turn on encryption enable it here. Disabling is not possible
                    if (context.CreateZone || (context.EnableEncryption == OnPremise.IsEncrDisabled()))
                    {
                        // Write the choice to storage so that this setting is global across the zone                            
                        if (OnPremise.SaveEncrSetting(context.EnableEncryption ? "true" : "false", storageLocFromState))
                        {
                            _logger.LogInformation($"Saved Encryption setting. Encryption enabled? {context.EnableEncryption}");
                        }
                    }
                }                
            }

            // A secondary refreshes its local registry copy from the config service, so its stored
            // settings match the zone after the save.
            bool isPrimaryCS = IsPrimaryConfigServer();

            if (!isPrimaryCS)
            {
                ConfigServiceHelpers.GetAllConfigfromCS(ConfigServiceHelpers.ConfigServerType.RegistryOnly, false);
            }

            // The caller keeps these values as its new saved state, so the next Save compares
            // against them. StorageLocation and PrimaryCS are the values saved during this call.
            return new SaveResult
            {
                IsSuccess = true,
                IsCifsEnabled = isCifsEnabled,
                IsSPEnabled = isSPEnabled,
                ExtAddress = extAddressFromState,
                IsStorageCenterEnabled = isStorageCenterEnabled,
                IsPrimaryConfigServer = isPrimaryCS,
                StorageUserName = storageUserNameFromState,
                StoragePassword = storagePasswordFromState,
                StorageLocation = storageLocationSaved,
                PrimaryCS = primaryCSsSaved,
                StorageCenterId = storageCenterIdFromState,
                OwaUrl = owaUrlFromState,
                ZoneName = zoneName
            };
        }

        /// <summary>
        /// Sends the whitelist and blacklist to the config service as one ConnectorsConfig.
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
        /// With changePassphrase set, it proves the old passphrase by decrypting testNew and
        /// comparing it with the saved zone id. It then decrypts the zone key, encryption flag and
        /// optional meta key with the old passphrase and re-encrypts each with the new one, plus a
        /// new test key. Results go to the ref outputs, and Save writes them to SCKeys.txt later.
        /// With the flag off, only the secondary sync at the end runs.
        /// </summary>
        private BaseActionResult UpdatePassphrase(StorageCenterConfig szcp, string StorageLoc, string passphrase, string passphraseSaved, bool changePassphrase, string storageLocationType, string zoneIdSaved, ref string testKey, ref string EncryptedtestKey, ref string encryptedKey, ref string metaEncryptedKey, ref string encryptionSetting)
        {
            _logger.LogDebug("UpdatePassphrase Enter");
            if (changePassphrase)
            {
                if (string.IsNullOrEmpty(passphrase))
                {
                    return ErrorActionResult("Passphrase cannot be empty");
                }

                if (!_configServiceUtility.ValidatePassphraseForMinRequirement(passphrase))
                {
                    return ErrorActionResult("Passphrases must be at least 8 characters and include at least 1 upper case letter, 1 lower case letter, 1 number, and 1 special character.");
                }

                // Check if the keys file has the correct zone ID
                // This verifies that the user knows the correct pass phrase
                testKey = OnPremise.ReadKeyFromFile("testNew", StorageLoc, SCKeysFileName);
                if (string.IsNullOrEmpty(testKey))
                {
                    return ErrorActionResult($"Problem reading file from {storageLocationType} Location. Check if {storageLocationType} Location is correct.");
                }

                // An exception from decrypting with the old passphrase is swallowed and leaves
                // null. A null never equals the zone id, so it is reported as an old passphrase
                // mismatch.
                string decryptedkey = null;
                try
                {
                    decryptedkey = OnPremise.DecryptKeyAES(testKey, passphraseSaved, true);
                }
                catch
                {
                }

                if (decryptedkey == zoneIdSaved)
                {
                    // From here testKey holds the SCData1 ciphertext, and that is the value Save
                    // receives through the ref argument.
                    testKey = OnPremise.ReadKeyFromFile("SCData1", StorageLoc, SCKeysFileName);
                    if (string.IsNullOrEmpty(testKey))
                    {
                        _logger.LogError("Problem reading encryption key from file from " + StorageLoc);

                        return ErrorActionResult("Pass Phrase could not be updated", "Problem reading encryption key from file from " + StorageLoc);
                    }

                    decryptedkey = OnPremise.DecryptKeyAES(testKey, passphraseSaved, true);
                    if (string.IsNullOrEmpty(decryptedkey))
                    {
                        return ErrorActionResult("Pass Phrase could not be updated", "Problem decrypting encryption key");
                    }

                    encryptedKey = OnPremise.EncryptKeyAES(decryptedkey, passphrase, true);
                    if (string.IsNullOrEmpty(encryptedKey))
                    {
                        return ErrorActionResult("Pass Phrase could not be updated", "Problem encrypting encryption key");
                    }

                    // SCData5 stores the encryption flag
                    var encryptedsetting = OnPremise.ReadKeyFromFile("SCData5", StorageLoc, SCKeysFileName);
                    var decryptedsetting = string.Empty;
                    // Older key files may lack SCData5. The flag is then taken from SCData3,
                    // decrypted with the zone secret instead of the passphrase, and re-encrypted
                    // with the new passphrase, so the file gains an SCData5 entry on the next
                    // write.
                    if (string.IsNullOrEmpty(encryptedsetting))
                    {
                        // Fall back to the SCData3 setting, which is encrypted with the zone secret
                        var webconfigEncryptedsetting = OnPremise.ReadKeyFromFile("SCData3", StorageLoc, SCKeysFileName);
                        if (string.IsNullOrEmpty(webconfigEncryptedsetting))
                        {
                            return ErrorActionResult("PassPhrase could not be updated",
                                "UpdatePassphrase Failed to read encryption setting from: " + StorageLoc);
                        }

                        decryptedsetting = OnPremise.DecryptKeyAES(webconfigEncryptedsetting, OnPremise.GetZoneSecret(),
                            true);
                    }
                    else
                    {
                        decryptedsetting = OnPremise.DecryptKeyAES(encryptedsetting, passphraseSaved, true);
                    }

                    if (string.IsNullOrEmpty(decryptedsetting))
                    {
                        return ErrorActionResult("PassPhrase could not be updated", "UpdatePassphrase Problem decrypting encryption setting");
                    }

                    encryptionSetting = OnPremise.EncryptKeyAES(decryptedsetting, passphrase, true);
                    if (string.IsNullOrEmpty(encryptionSetting))
                    {
                        return ErrorActionResult("PassPhrase could not be updated", "UpdatePassphrase Problem encrypting encryption setting");
                    }

                    // SCData4 stores the Meta encryption key
                    var encryptedMetakey = OnPremise.ReadKeyFromFile("SCData4", StorageLoc, SCKeysFileName);
                    // The meta key is optional. When it is absent, metaEncryptedKey keeps the
                    // value the caller passed in, which is empty in Save.
                    if (!string.IsNullOrEmpty(encryptedMetakey))
                    {
                        var decryptedMetakey = OnPremise.DecryptKeyAES(encryptedMetakey, passphraseSaved, true);
                        if (string.IsNullOrEmpty(decryptedMetakey))
                        {
                            return ErrorActionResult("Pass Phrase could not be updated", "Problem decrypting Meta encryption key");
                        }

                        metaEncryptedKey = OnPremise.EncryptKeyAES(decryptedMetakey, passphrase, true);
                        if (string.IsNullOrEmpty(metaEncryptedKey))
                        {
                            return ErrorActionResult("Pass Phrase could not be updated", "Problem encrypting Meta encryption key");
                        }
                    }
                    else
                    {
                        _logger.LogWarning("UpdatePassphrase() Metadata encryption key absent for non-RZ zone. Ignoring.");
                    }

                    // The new test key is the saved zone id under the new passphrase, the same
                    // value ValidateJoinUsingSCKeys later expects.
                    EncryptedtestKey = OnPremise.EncryptKeyAES(zoneIdSaved, passphrase, true);
                    if (string.IsNullOrEmpty(EncryptedtestKey))
                    {
                        return ErrorActionResult("Pass Phrase could not be updated", "Problem encrypting test key");
                    }

                    // Each encrypted config field is moved from the old passphrase to the new one.
                    // Fields that are empty, or an empty saved passphrase, are skipped.
                    if ((szcp != null) && !string.IsNullOrEmpty(szcp.TempData2) && !string.IsNullOrEmpty(passphraseSaved))
                    {
                        var d = OnPremise.DecryptKeyAES(szcp.TempData2, passphraseSaved, true);
                        szcp.TempData2 = OnPremise.EncryptKeyAES(d, passphrase, true);
                    }

                    if ((szcp != null) && !string.IsNullOrEmpty(szcp.StorageTempData) && !string.IsNullOrEmpty(passphraseSaved))
                    {
                        var d = OnPremise.DecryptKeyAES(szcp.StorageTempData, passphraseSaved, true);
                        szcp.StorageTempData = OnPremise.EncryptKeyAES(d, passphrase, true);
                    }
                }
                else
                {
                    return ErrorActionResult("Error changing passphrase: Old Passphrase does not match", "UpdatePassphrase: Old Passphrase does not match");
                }
            }

            // A secondary always rewrites its registry copy of szcp so it reflects the values
            // computed above. This happens only when the registry config can be read.
            if (ConfigServiceHelpers.IsCSConfigured())
            {
                if (!ConfigServiceHelpers.IsPrimaryConfigServer())
                {
                    // Update the config always for secondary zone controllers.
                    var configData = ConfigServiceHelpers.GetAllConfigfromCS(ConfigServiceHelpers.ConfigServerType.RegistryOnly, false);
                    if (configData != null)
                    {
                        var config = SafeJsonConverter.Serialize(szcp, Newtonsoft.Json.Formatting.Indented);
                        ConfigServiceHelpers.SetInfoUsingCS(ConfigServiceHelpers.ConfigSrvInfoType.SCConfig, config, null, ConfigServiceHelpers.ConfigServerType.RegistryOnly);
                    }
                }
            }

            _logger.LogDebug("UpdatePassphrase Exit");
            return SuccessActionResult();
        }

        /// <summary>
        /// Compares each requested feature with the current state. Enabling a feature runs its
        /// one-time setup: the CIFS key, the SharePoint key, the preview URLs or the SC keys.
        /// Disabling only marks an update. If anything differs, CreateOrUpdateZone sends the whole
        /// feature set, and an empty result from it is a failure.
        /// </summary>
        private BaseActionResult HandleFeaturesSelection(StorageCenterConfig szcp, string StorageLoc,
            string passPhrase, string zoneName, string ZoneID, bool isCIFSEnabled, bool isSPEnabled, bool isEncryptionEnabled,
            bool isStorageCenterEnabled, bool isAzureEnabled, bool isS3Enabled,
            bool enableCicoForCifs, string serviceAccountDomain, string serviceAccountUserName, string serviceAccountPassword,            
            bool isFilePreviewingEnabled, bool isFileEditingEnabled,
            string owaUrl, string extAddress, string previewProvider,
            ref string encryptedKey, ref string testKey, ref string metaEncryptedKey, ref string encryptionSetting)
        {
            _logger.LogDebug("HandleFeaturesSelection Enter");
            var updateNeeded = false;

            // Handle CIFS feature selection. Create CIFS encryption key on install otherwise do nothing.
            if (isCIFSEnabled != _ncOptions.CurrentValue.IsEnabled)
            {
                updateNeeded = true;
                if (isCIFSEnabled)
                {
                    // The CIFS key is created only when none is stored, so re-enabling keeps the
                    // key that was created before.
                    if (_ncOptions.CurrentValue.TempData3.HasNoValue())
                    {
                        var result = ConfigureCIFS(passPhrase, enableCicoForCifs, serviceAccountDomain, serviceAccountUserName, serviceAccountPassword);
                        if (!result.IsSuccess)
                        {
                            return result;
                        }
                    }
                }
            }

            // Handle SharePoint feature selection. Create SP encryption key on install otherwise do nothing.
            if (isSPEnabled != OnPremise.IsSPEnabled(ConfigServiceHelpers.ConfigServerType.CSOnly))
            {
                updateNeeded = true;
                if (isSPEnabled)
                {
                    if (!OnPremise.IsSPConfigured())
                    {
                        var result = ConfigureSharePoint(passPhrase);
                        if (!result.IsSuccess)
                        {
                            return result;
                        }
                    }
                }
            }

            // Handle on prem preview feature selection 
            var owaConfig = V6Config.Get<WopiServerOptions>();

            var normalizedProvider = PreviewProviderConstants.ResolveProvider(previewProvider);
            // When previews are off and stay off, a blank URL with no stored server and an
            // unchanged provider gives false, and nothing is written.
            var providerChanged = DiscoveryConfigurationChanged(owaConfig, owaUrl, normalizedProvider);
            if ((isFilePreviewingEnabled != owaConfig.IsPreviewEnabled) || providerChanged)
            {
                _logger.LogDebug(
                    "ConfigService.Admin.HandleFeaturesSelection: InputEnabled:{InputEnabled} RegistryEnabled:{RegistryEnabled} InputProvider:{InputProvider} RegistryProvider:{RegistryProvider}",
                    isFilePreviewingEnabled, owaConfig.IsPreviewEnabled, normalizedProvider, owaConfig.PreviewProvider);
                updateNeeded = true;
                // Previews that are newly enabled or point to a changed server go through the
                // public overload, which runs the full provider approval and writes to the global
                // options.
                if (isFilePreviewingEnabled && (!owaConfig.IsPreviewEnabled || providerChanged))
                {
                    var normalizedFeatureChangeOwaUrl = NormalizeDiscoveryUrl(owaUrl);
                    var result = ConfigureOwaWopiUrls(
                        normalizedFeatureChangeOwaUrl,
                        extAddress,
                        szcp.ZoneID,
                        normalizedProvider);
                    if (!result.IsSuccess)
                    {
                        return result;
                    }
                }
            }

            // Handle on prem file editing selection 
            if (isFileEditingEnabled != owaConfig.IsEditingEnabled)
            {
                _logger.LogDebug($"ConfigService.Admin.HandleFeaturesSelection IsFileEditingEnabled: Input Value:{isFileEditingEnabled} Registry Value:{owaConfig.IsEditingEnabled}");
                updateNeeded = true;
            }

            // Handle encryption selection. Check if the user selected/unselected this option. 
            if (isEncryptionEnabled != OnPremise.IsEncrDisabled())
            {
                updateNeeded = true; // Can not change encryption post install.
            }

            // Handle SC Enabled\Disabled feature selection. Create encryption key on install
            if (isStorageCenterEnabled != OnPremise.IsStorageCenterEnabled())
            {
                updateNeeded = true;
                if (isStorageCenterEnabled)
                {
                    // SC keys are created only when the storage center has never been configured,
                    // so toggling it off and on keeps the existing keys file.
                    if (!OnPremise.IsStorageCenterConfigured(ConfigServiceHelpers.ConfigServerType.CSOnly))
                    {
                        var result = ConfigureSCKeys(StorageLoc, passPhrase, zoneName, ZoneID, isEncryptionEnabled, ref encryptedKey, ref testKey, ref metaEncryptedKey, ref encryptionSetting);
                        if (!result.IsSuccess)
                        {
                            return result;
                        }
                    }
                }
            }

            // Config changes - Either enabling or disabling of SZ, CIFS, CICO or SharePoint connectors
            if (updateNeeded)
            {
                // Azure again takes precedence over S3, and neither means Unknown.
                var storageType = StorageProviderType.Unknown;
                if (isAzureEnabled)
                {
                    storageType = StorageProviderType.Azure;
                }
                else if(isS3Enabled)
                {
                    storageType = StorageProviderType.S3;
                }

                // The final false argument is passed unchanged. An empty returned zone id means
                // the zone update failed.
                if (OnPremise.CreateOrUpdateZone(zoneName, isStorageCenterEnabled, storageType, isCIFSEnabled, isSPEnabled, isFilePreviewingEnabled, isFileEditingEnabled, false) == string.Empty)
                {
                    return ErrorActionResult(string.Empty, "Could not obtain zone ID");
                }
            }

            _logger.LogDebug("HandleFeaturesSelection Exit");
            return SuccessActionResult();
        }

        /// <summary>
        /// Creates a new zone key and writes the SCKeys.txt entries: SCData1 holds the key, testNew
        /// the zone id and SCData5 the encryption choice, each encrypted with the passphrase, while
        /// SCData4 takes metaEncryptedKey as passed. The ref outputs carry the written values back.
        /// The writes stop at the first failure, so earlier entries may already be on disk.
        /// </summary>
        private BaseActionResult ConfigureSCKeys(string StorageLoc, string passPhrase, string zoneName, string ZoneID, bool isEncryptionEnabled,
            ref string encryptedKey, ref string testKey, ref string metaEncryptedKey, ref string encryptionSetting)
        {
            _logger.LogDebug("ConfigureSCKeys Enter");

            ErrorCodes errorCode = ErrorCodes.SCKeysConfiguration;
            // Create new key
            var encryptionKey = OnPremise.CreateEncryptionKey();
            if (string.IsNullOrEmpty(encryptionKey))
            {
                return ErrorActionResult("Failed to create zone " + zoneName, "Failed to create encryption key", errorCode);
            }

            encryptedKey = OnPremise.EncryptKeyAES(encryptionKey, passPhrase, true);
            if (string.IsNullOrEmpty(encryptedKey))
            {
                return ErrorActionResult("Failed to create zone " + zoneName, "Failed to encrypt encryption key", errorCode);
            }

            testKey = OnPremise.EncryptKeyAES(ZoneID, passPhrase, true);
            // bool.ToString gives "True" or "False", and that text is what gets encrypted.
            encryptionSetting = OnPremise.EncryptKeyAES(isEncryptionEnabled.ToString(), passPhrase, true);
            if (string.IsNullOrEmpty(encryptionSetting))
            {
                return ErrorActionResult("Failed to create zone " + zoneName, "Failed to encrypt encryption setting", errorCode);
            }

            if (!OnPremise.StoreKeyOnDisk("SCData1", encryptedKey, StorageLoc, SCKeysFileName) ||
                !OnPremise.StoreKeyOnDisk("testNew", testKey, StorageLoc, SCKeysFileName) ||
                !OnPremise.StoreKeyOnDisk("SCData5", encryptionSetting, StorageLoc, SCKeysFileName) ||
                !OnPremise.StoreKeyOnDisk("SCData4", metaEncryptedKey, StorageLoc, SCKeysFileName))
            {
                return ErrorActionResult("Could not modify the configuration file: 'SCKeys.txt'.", "", errorCode);
            }

            _logger.LogDebug("ConfigureSCKeys Exit");

            return SuccessActionResult();
        }

        /// <summary>
        /// Uses the registry passphrase when none is given. It reuses the stored CIFS config if
        /// that has a key, otherwise builds one with a fresh key. It then applies the CICO settings
        /// and saves the result back through the options.
        /// </summary>
        private BaseActionResult ConfigureCIFS(string passphrase, bool enableCicoForCifs, string serviceAccountDomain, string serviceAccountUserName, string serviceAccountPassword)
        {
            _logger.LogDebug("ConfigureCIFS Enter");

            if (string.IsNullOrEmpty(passphrase))
            {
                passphrase = OnPremise.GetPassPhraseFromRegistry();
            }

            var cifsConfig = _configurationService.GetCifsConfigFromOptions();
            if ((cifsConfig == null) || string.IsNullOrEmpty(cifsConfig.TempData3))
            {
                // Either CIFS is not configured or the options have no CIFS encryption key
                var result = PrepareCifsConfig(passphrase);
                if (!result.IsSuccess)
                {
                    // The error code is set here because PrepareCifsConfig does not assign one.
                    result.ErrorCode = ErrorCodes.ConnectorConfiguration;
                    return result;
                }
                cifsConfig = result.Config;
            }

            var result1 = AddCicoConfig(passphrase, cifsConfig, enableCicoForCifs, serviceAccountDomain, serviceAccountUserName, serviceAccountPassword);
            if (!result1.IsSuccess)
            {
                return result1;
            }

            if (!_configurationService.SetCifsConfigUsingOptions(cifsConfig))
            {
                return ErrorActionResult("Failed to save CIFS configuration settings");
            }

            _logger.LogDebug("ConfigureCIFS Exit");
            return SuccessActionResult();
        }

        /// <summary>
        /// Drops the connection to the new location and reconnects the previous one with the saved
        /// credentials. Both failures are only logged, because the caller is already returning an
        /// error.
        /// </summary>
        private void RestorePreviousStorageConnection(string storageLoc, string storageLocFromState, string storageUserNameFromState, string storagePasswordFromState)
        {
            var disconnectError = ConnectToStorage.disconnectFromShare(storageLoc);
            if (!string.IsNullOrEmpty(disconnectError))
            {
                _logger.LogWarning($"Failed to disconnect from share {storageLoc}. Reason: {disconnectError}. Ignoring");
            }
            var error = StorageConnectionRollback.ConnectToPreviousStorageLocation(
                storageLocFromState,
                storageUserNameFromState,
                storagePasswordFromState,
                ConnectToStorage.connectToShare);
            if (!string.IsNullOrEmpty(error))
            {
                _logger.LogError($"Failed to restore previous connection to share {storageLocFromState} with user {storageUserNameFromState}. Reason: {error}");
            }
        }

        /// <summary>
        /// Applies the write policy to the directory before anything is written, then writes
        /// "SCTest" to the test file and deletes it. A write failure asks for write permission and
        /// a delete failure asks for delete permission. After a failed delete the test file may
        /// remain in the share.
        /// </summary>
        private BaseActionResult ValidateStorageLocation(string filePath, string storageLocationType)
        {
            var result = new BaseActionResult {IsSuccess = true, Message = string.Empty};

            // Validate the storage location that will be written (the directory that will
            // hold the test file), not the test file path itself, before anything is written.
            var storageValidation = StorageLocationSecurityPolicy.ValidateForWrite(Path.GetDirectoryName(filePath));
            if (!storageValidation.IsValid)
            {
                _logger.LogError("Rejected unsafe {StorageLocationType} location before writing: {Reason}. Diagnostic: {Diagnostic}",
                    storageLocationType,
                    storageValidation.Message,
                    storageValidation.Diagnostic);
                result.IsSuccess = false;
                result.Message = "Unsafe " + storageLocationType + " Location. " + storageValidation.Message;
                return result;
            }

            // Limited access means the service identity cannot read folder metadata. The write
            // test below still runs, and its success is what proves the share credentials.
            if (storageValidation.ResolvedWithLimitedAccess)
            {
                _logger.LogInformation("{StorageLocationType} location validated with limited access: the service identity cannot read the folder metadata, so storage I/O must be authorized through the network share credentials. Diagnostic: {Diagnostic}",
                    storageLocationType,
                    storageValidation.Diagnostic);
            }

            try
            {
                // The using declaration disposes the writer at the end of the try block, so the
                // file is closed before the delete attempt. Passing false overwrites rather than
                // appends.
                using var tw = new StreamWriter(filePath, false);
                tw.Write("SCTest");
                tw.Flush();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "An error occurred validating storage location: writing to " + filePath);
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
                _logger.LogError(ex, "An error occurred validating storage location: deleting " + filePath);
                result.IsSuccess = false;
                result.Message = $"Problem accessing {storageLocationType} Location. " +
                    $"Check if the {storageLocationType} Location is correct and the user has delete permission.";
            }

            return result;
        }

        /// <summary>
        /// Reads the IIS component's registry value, defaulting to "0", and treats exactly 1 as
        /// installed. A non-numeric value makes int.Parse throw, which is logged and gives false. A
        /// blank key throws ArgumentNullException before the try, so that exception reaches the
        /// caller.
        /// </summary>
        private bool IsIISComponentInstalled(string componentKey)
        {
            var result = false;
            if (string.IsNullOrWhiteSpace(componentKey))
            {
                throw new ArgumentNullException("componentKey");
            }

            try
            {
                var value = _registryUtil.GetValue("SOFTWARE\\Microsoft\\InetStp\\Components", componentKey, "0", true);
                result = int.Parse(value) == 1;
            }
            catch (Exception caughtEx)
            {
                _logger.LogError(caughtEx, "IsIisComponentInstalled() exception");
            }

            return result;
        }

        /// <summary>
        /// Connects with a 30 second connection timeout and a 60 second response timeout and asks
        /// for the provider version. An IcapException's own message is shown. Any other exception,
        /// including a malformed URI from new Uri, becomes "Unable to reach ICAP Server.".
        /// </summary>
        private BaseActionResult ValidateIcapServerUrl(string icapUrlInput, IcapMode icapMode)
        {
            var result = new BaseActionResult
            {
                IsSuccess = false
            };

            try
            {
                if (string.IsNullOrEmpty(icapUrlInput))
                {
                    result.IsSuccess = false;
                    result.Message = "Please provide an ICAP Server.";
                    return result;
                }

                var icapUri = new Uri(icapUrlInput);
                var connectionTimeout = TimeSpan.FromSeconds(30);
                var responseTimeout = TimeSpan.FromSeconds(60);
                using (var icapClient = new IcapClient(icapUri, connectionTimeout, responseTimeout, false, icapMode: icapMode))
                {
                    var icapProviderVersion = icapClient.GetIcapProviderVersion();
                    result.IsSuccess = true;
                    result.Message = "Valid. ICAP Version: " + icapProviderVersion;
                    return result;
                }
            }
            catch (Exception ex)
            {
                result.IsSuccess = false;
                result.Message = ex is IcapException ? ex.Message : "Unable to reach ICAP Server.";
            }

            return result;
        }

        /// <summary>
        /// Logs the internal message when one is given, else the user message. Only the user
        /// message goes back in the result.
        /// </summary>
        private BaseActionResult ErrorActionResult(string userErrorMessage, string internalErrorMessage = "", ErrorCodes errorCode = ErrorCodes.None)
        {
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
            return new BaseActionResult
            {
                IsSuccess = true
            };
        }
    }
}
