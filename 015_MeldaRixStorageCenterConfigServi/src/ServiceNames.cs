namespace MeldaRix.StorageCenter.ConfigService.BusinessLogic
{
    /// <summary>
    /// This class serves as a central repository of platform(windows) service names that can be used by admin portal/other components
    /// to determine status of various service workers and if they're up and running.
    /// </summary>
    public static class ServiceNames
    {
        /// <summary>
        /// Status checks look up Windows services by these exact names, so each must match the
        /// installed service name character for character.
        /// </summary>
        public const string CloudStorageUploader = "SZC_CloudStorageUploaderService";
        public const string AntivirusScan = "SZC_AntivirusScanService";
        public const string DlpScan = "SZC_DLPScanService";
        public const string FileCopy = "SZC_FileCopyService";
        public const string FileDelete = "SZC_FileDeleteService";
        public const string Management = "SZC_ManagementService";
        public const string Encryption = "SZC_EncryptionService";
    }
}
