/*
 * Shared string constants for the config service: the success status value, the passphrase
 * strength pattern, two column names for an encryption flag, and, in ConfigType, the keys that
 * name each component status or config item, such as the heartbeat, the queue SDK or the antivirus
 * service.
 */
namespace MeldaRix.StorageCenter.ConfigService.BusinessLogic
{
    public static class Constants
    {
        public const string OkStatus = "OK";

        /// <summary>
        /// The lookaheads require at least one lower case letter, one upper case letter, one digit
        /// and one symbol or underscore, and the character class then needs eight or more such
        /// characters; "Abcdef1!" passes, while "abcdef1!" fails because it has no upper case
        /// letter.
        /// </summary>
        public const string PassphraseMinRequirementRegex = "^(?=.*[a-z])(?=.*[A-Z])(?=.*\\d)(?=.*[\\W_])[A-Za-z\\d\\W_]{8,}";

        public const string EncryptionFlagColumnNameBefore_5_12 = "SCData3";
        public const string EncryptionFlagColumnNameAfter_5_12 = "SCData5";
    }

    /// <summary>
    /// This class serves as a central repository of config types that can be used by admin portal/other components
    /// to determine status of various  Storage Zone Controller's components or workers.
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
}
