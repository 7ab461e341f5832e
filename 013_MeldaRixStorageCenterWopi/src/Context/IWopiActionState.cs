using System.Collections.Generic;

namespace MeldaRix.StorageCenter.Wopi.Context
{
    /// <summary>
    /// The per-request WOPI state that the action filter builds and the log states read.
    /// </summary>
    public interface IWopiActionState
    {
        string AccessToken { get; set; }

        bool IsPartialAccessToken { get; set; }

        string DecryptedData { get; set; }

        string LogId { get; set; }

        string Id { get; set; }

        bool IsOfficeOnlineRequest { get; set; }

        long RequestStartTime { get; set; }

        string MeldaRixCorrelationId { get; set; }

        WopiCallerInfo CallerInfo { get; set; }

        IDictionary<string, object> ActionInfo { get; set; }
    }
}
