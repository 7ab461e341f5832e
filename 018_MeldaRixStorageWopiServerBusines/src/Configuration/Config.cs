/*
 * Holds the service settings as a mutable IConfig. Every property has a public setter, so any
 * holder can change values after startup. Reference types other than TrustedDomains start as null,
 * numbers start at zero, and CoauthEnabled starts as null rather than false.
 */
using System.Collections.Generic;

namespace MeldaRix.Storage.Wopi.Server.BusinessLogic.Configuration
{
    public class Config : IConfig
    {
        /// <summary>
        /// Starts as an empty array rather than null, so a config that never sets it still
        /// enumerates with zero items.
        /// </summary>
        public IReadOnlyList<string> TrustedDomains { get; set; } = System.Array.Empty<string>();

        public string StorageCenterUrl { get; set; }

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
