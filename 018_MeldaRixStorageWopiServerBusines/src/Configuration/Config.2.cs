/*
 * Declares the settings contract and a plain settable class that carries values such as URL and
 * signature lifetimes, lock timing, the file-store folder and bot credentials. The shown code
 * assigns no defaults and does no validation, so an unset int reads 0 and an unset string reads
 * null.
 */
namespace MeldaRix.Storage.Wopi.Server.BusinessLogic.Configuration
{
    public interface IConfig
    {
        int DownloadUrlTTLInMinutes { get; set; }
        bool SignDownloadUrls { get; set; }
        int SignatureTTLInMinutes { get; set; }
        int LockExpiryTimeInMins { get; set; }
        /// <summary>
        /// Nullable, so an absent setting stays null instead of collapsing to false.
        /// </summary>
        bool? CoauthEnabled { get; set; }

        string FileDBPath { get; set; }
        string WopiServerUrl { get; set; }
        string OwaServerUrl { get; set; }
        int UnlockDelayInSeconds { get; set; }
        string BotId { get; set; }
        string BotZoneSecret { get; set; }
    }

    public class Config : IConfig
    {
        public int DownloadUrlTTLInMinutes { get; set; }
        public bool SignDownloadUrls { get; set; }
        public int SignatureTTLInMinutes { get; set; }
        public int LockExpiryTimeInMins { get; set; }
        public bool? CoauthEnabled { get; set; }

        public string FileDBPath { get; set; }
        public string WopiServerUrl { get; set; }
        public string OwaServerUrl { get; set; }
        public int UnlockDelayInSeconds { get; set; }
        public string BotId { get; set; }
        public string BotZoneSecret { get; set; }
    }
}
