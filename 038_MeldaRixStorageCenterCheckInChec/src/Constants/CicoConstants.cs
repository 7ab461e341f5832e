/*
 * Timing values in seconds, lock-info folder and file naming, and the CICO endpoint paths used by
 * ApiUtil.
 */
namespace MeldaRix.StorageCenter.CheckInCheckOutService.Constants
{
    public static class CicoConstants
    {
        public const int FILE_HANDLE_CALLBACK_INTERVAL_IN_SECONDS = 10 * 60;

        public const int TEMPORARY_UNLOCK_DURATION_IN_SECONDS = 10 * 60;

        /// <summary>
        /// 300 s: how long FileProcessor keeps a folder in its refresh cache before it may retry.
        /// </summary>
        public const int CLEANUP_INTERVAL_IN_SECONDS = 5 * 60;

        public const int CLEANUP_INTERVAL_OTHER_IN_SECONDS = 15 * 60;

        /// <summary>
        /// The heartbeat task clears all lock-info files once the last successful heartbeat is more
        /// than 180 s old.
        /// </summary>
        public const int HEARTBEAT_INACTIVESPAN_IN_SECONDS = 180;
        public const string LOCK_FOLDER_NAME = ".szclockinfo_donotdelete";
        public const string SZC_LOCKINFO_STATUS_FILE_SUFFIX = "_status";
        public const string LOCKINFO_FILE_PREFIX = ".szclocks_";
    }

    public static class CifsEndpoints
    {
        public const string CIFS_RELEASE_FILELOCK = "cifs/v3/CICO/ReleaseFileLock";
        public const string CIFS_HEARTBEAT = "cifs/v3/CICO/GetHeartBeat";
        public const string CIFS_CLEANUP_REQUEST = "cifs/v3/CICO/CleanUpRequest";
        public const string CIFS_CICOENDPOINT_REFRESH = "cifs/v3/CICO/RefreshCICOEndpoint";
    }
}
