/*
 * Contract for the settings object handed to the file record helper and to the access token
 * validator factory. Every member has a setter, so code that receives it can change it as well as
 * read it.
 */
using System.Collections.Generic;

namespace MeldaRix.Storage.Wopi.Server.BusinessLogic.Configuration
{
    public interface IConfig
    {
        IReadOnlyList<string> TrustedDomains { get; set; }
        string StorageCenterUrl { get; set; }
        int DownloadUrlTTLInMinutes { get; set; }
        bool SignDownloadUrls { get; set; }
        int SignatureTTLInMinutes { get; set; }
        int LockExpiryTimeInMins { get; set; }
        bool? CoauthEnabled { get; set; }
        string FileDBPath { get; set; }
        string WopiServerUrl { get; set; }
        string OwaServerUrl { get; set; }
        int UnlockDelayInSeconds { get; set; }
        string BotId { get; set; }
        string BotZoneSecret { get; set; }
    }
}
