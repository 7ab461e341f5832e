/*
 * Download failure codes kept as string constants, mostly three-digit numbers, with one suffixed
 * variant and one integer code at the end.
 */
namespace MeldaRix.StorageCenter.BusinessLogic.Constants
{
    public static class DownloadErrorCodes
    {
        public const string MalformedRequest = "100";
        public const string CommunicationIssue = "101";
        public const string ReturnsLessThan50Bytes = "102";
        public const string DownloadDidNotValidate = "103";

        public const string CouldntStartPrep = "104";
        public const string PrepPhaseError = "105";
        /// <summary>
        /// Shares the number 105 with PrepPhaseError and adds a -B suffix, so the two strings still
        /// differ while the number stays the same.
        /// </summary>
        public const string PrepCeasedToExist = "105-B";

        public const string UnknownDownloadRequest = "106";
        public const string FileNotExisting = "107";
        public const string SharingViolation = "108";
        public const string IPAddressBlock = "109";

        public const string CachedFileNotFound = "110";
        public const string HttpsIsRequired = "111";
        public const string StartDownloadError = "113";
        public const string IRMException = "114";
        public const string NotAbleToConnectToIRM = "115";
        public const string InvalidIRMCredentials = "116";
        /// <summary>
        /// This is the only int here; 429 is the standard HTTP status for too many requests, unlike
        /// the string codes above.
        /// </summary>
        public const int RejectDownloadRequest = 429;
    }
}
