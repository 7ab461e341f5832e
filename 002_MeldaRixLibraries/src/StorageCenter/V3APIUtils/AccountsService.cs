using System;
using System.Net.Http;
using Newtonsoft.Json.Linq;

namespace MeldaRix.Libraries.StorageCenter.V3APIUtils
{
    /// <summary>
    /// The signed-in account's settings from the v3 API (Accounts/Preferences), read with the current authID.
    /// </summary>
    public class AccountsService : IAccountsService
    {
        private readonly IMeldaRixAuthService _meldaRixAuthService;

        public AccountsService() : this(new MeldaRixAuthService()) { }

        public AccountsService(IMeldaRixAuthService meldaRixAuthService)
        {
            _meldaRixAuthService = meldaRixAuthService;
        }

        /// <summary>
        /// Any failure (no sign-in, API unreachable, missing field) counts as not enabled.
        /// </summary>
        public bool IsStorageZoneConnectorEnabled()
        {
            try
            {
                using (HttpClient client = _meldaRixAuthService.CreateHttpClient(_meldaRixAuthService.GetMeldaRixV3ApiBaseUrl() + "/", OnPremise.authID))
                {
                    var json = client.GetStringAsync("Accounts/Preferences").ConfigureAwait(false).GetAwaiter().GetResult();
                    return JObject.Parse(json).Value<bool?>("EnableStorageZoneConnectors") ?? false;
                }
            }
            catch (Exception ex)
            {
                LogManager.WriteLog(LogLevel.High, LogMessageType.Error, "AccountsService.IsStorageZoneConnectorEnabled: " + ex.Message);
                return false;
            }
        }
    }
}
