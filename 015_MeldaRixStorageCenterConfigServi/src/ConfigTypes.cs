/*
 * Shared string keys, fixed values, error codes and service names for the config service's
 * business logic. ConfigType names the configuration and health-check items, and Constants holds
 * the passphrase strength pattern and two encryption-flag column names. ErrorCodes and
 * ErrorMessages supply result codes and user texts, and ServiceNames lists service identifiers.
 * UpdatePassphraseService reads ErrorMessages and ErrorCodes.NotConfigured when it builds its
 * results.
 */
using MeldaRix.StorageCenter.Common.Logging;

namespace MeldaRix.StorageCenter.ConfigService.BusinessLogic
{
    /// <summary>
    /// Every member is a const, so its value is copied into each calling assembly at build time; a
    /// changed value is only seen by callers that are rebuilt.
    /// </summary>
    public static class ConfigType
    {
        public const string FileConfig = "File";
        public const string DeleteSvcStatus = "DeleteSvc";
        public const string CopySvcStatus = "CopySvc";
        public const string UploadSvcStatus = "UploadSvc";
        public const string ProxyEmailSvcStatus = "ProxyEmailSvc";
        public const string RZProxyServiceStatus = "RZProxySvc";
        public const string AVStatus = "AVStatus";
        public const string AVService = "AVService";
        public const string DLPStatus = "DLPStatus";
        public const string DLPService = "DLPService";
        public const string HeartBeatStatus = "HeartBeat";
        public const string MeldarixConnectivity = "MeldarixReachable";
        public const string QueueSDKRunning = "QueueSDK";
        public const string ConfigIntegrity = "ConfigIntegrity";
        public const string ProxyConfig = "ProxyConfig";
        public const string CloudStorageUploaderServiceStatus = "CloudStorageUploaderServiceStatus";
        public const string OWAServerStatus = "OWAServerStatus";
        public const string EncrSvcStatus = "EncrSvcStatus";
    }

    public static class Constants
    {
        public const string OkStatus = "OK";
        /// <summary>
        /// Lookaheads require at least one lowercase letter, one uppercase letter, one digit and
        /// one non-word character or underscore, and then at least eight characters from that set
        /// must follow from the start. MinPassphraseRequirements describes the same rules:
        /// "Abcdef1!" passes, while "abcdef1!" fails because it has no uppercase letter.
        /// </summary>
        public const string PassphraseMinRequirementRegex = @"^(?=.*[a-z])(?=.*[A-Z])(?=.*\d)(?=.*[\W_])[A-Za-z\d\W_]{8,}";
        public const string EncryptionFlagColumnNameBefore_5_12 = "SCData3";
        public const string EncryptionFlagColumnNameAfter_5_12 = "SCData5";
    }

    /// <summary>
    /// None is 0, so a BaseActionResult whose ErrorCode is never set reports None.
    /// </summary>
    public enum ErrorCodes
    {
        None = 0,
        WindowsAzureCredentialsValidation = 1,
        AmazonS3CredentialsValidation = 2,
        ConnectorConfiguration = 3,
        SCKeysConfiguration = 4,
        ZoneCreation = 5,
        JoinZone = 6,
        NotConfigured = 7
    }

    public static class ErrorMessages
    {
        public const string MissedCredentials = "Required credentials are missing.";
        public const string FailedToSavePassphrase = "Failed to save the PassPhrase";
        public const string MinPassphraseRequirements = "Passphrases must be at least 8 characters and include at least 1 upper case letter, 1 lower case letter, 1 number, and 1 special character.";
        public const string PassphraseMismatch = "The Passphrase you entered does not match the one configured for this zone. Try again.";
    }

    public enum IcapFeatureType
    {
        DLP,
        Antivirus
    }

    public static class ServiceNames
    {
        public const string CloudStorageUploader = "SZC_CloudStorageUploaderService";
        public const string AntivirusScan = "SZC_AntivirusScanService";
        public const string DlpScan = "SZC_DLPScanService";
        public const string FileCopy = "SZC_FileCopyService";
        public const string FileDelete = "SZC_FileDeleteService";
        public const string Management = "SZC_ManagementService";
        public const string Encryption = "SZC_EncryptionService";
    }
}
