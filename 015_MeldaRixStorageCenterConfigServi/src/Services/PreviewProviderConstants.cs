using System;

namespace MeldaRix.StorageCenter.ConfigService.BusinessLogic.Services
{
    /// <summary>
    /// The preview providers a discovery URL can belong to, as stored in WopiServerOptions.PreviewProvider.
    /// </summary>
    public static class PreviewProviderConstants
    {
        public const string OfficeOnlineServer = "OOS";
        public const string Collabora = "Collabora";

        /// <summary>
        /// Case-insensitive; anything other than Collabora (also null or empty) is Office Online Server.
        /// </summary>
        public static string ResolveProvider(string provider)
        {
            return string.Equals(provider?.Trim(), Collabora, StringComparison.OrdinalIgnoreCase) ? Collabora : OfficeOnlineServer;
        }
    }
}
