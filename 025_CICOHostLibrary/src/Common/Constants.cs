/*
 * Collects the timing values, lock-info naming, registry locations and service endpoint settings
 * shared across the library. FILE_HANDLE_CALLBACK_INTERVAL is read as seconds by the file-handle
 * cache, which gives each locked handle a 600-second timer.
 */
namespace CICOHostLibrary.Common
{
    public class Constants
    {
        public const int CLEANUP_INTERVAL = 300;
        public const int CLEANUP_INTERVAL_OTHER = 900;

        public const int TEMPORARY_UNLOCK_DURATION = 600;
        public const int FILE_HANDLE_CALLBACK_INTERVAL = 600;

        public const int LOCK_EXPIRATION_DURATION = 24; //hrs

        public const int CICO_ENABLE_CHECK_DURATION_MILLI_SECS = 60000;
        public const int HEARTBEAT_INACTIVESPAN = 180; //sec

        public const string LOCK_FOLDER_NAME = ".szclockinfo_donotdelete";

        public const string SZC_LOCKINFO_STATUS_FILE_SUFFIX = "_status";
        public const string LOCKINFO_FILE_PREFIX = ".szclocks_";

        /// <summary>
        /// Registry value names read under CIFS_REGISTRY_SUBKEY for the service account; the
        /// password value holds protected text that Encryption.Unprotect turns back into plain
        /// text.
        /// </summary>
        public const string Zone_Secret_Registry_Name = "TempData2";
        public const string Domain_Value_Name = "ServiceAccountDomain";
        public const string UserName_Value_Name = "ServiceAccountUserName";
        public const string Password_Value_Name = "TempData4";

        /// <summary>
        /// Format string whose {0} slot takes the port number of a local net.tcp endpoint.
        /// </summary>
        public const string CICO_ENDPOINT = "net.tcp://localhost:{0}/Obrotro/StorageCenter/CICOService";
        public const string CICO_ENDPOINT_REG_KEY = "CICOEndpoint";

        public const string CIFS_REGISTRY_SUBKEY = @"Software\Obrotro\StorageZone\CIFSConfig";
        public const string CICO_ENABLED_VALUE_NAME = "CICOForCIFSEnabled";
        public const string CICO_CONFIG_CHANGE_TIME_VALUE_NAME = "CICOConfigChangeTime";

        public const string STORAGEZONE_REGISTRY_SUBKEY = @"Software\Obrotro\StorageZone";
        public const string CIFS_ENABLED_VALUE_NAME = "CIFSEnabled";

        public const int DEFAULT_PORT = 8090;
    }
}
