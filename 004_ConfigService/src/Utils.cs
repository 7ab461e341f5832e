using Microsoft.Extensions.Logging;
using MeldaRix.Libraries.Logging;
using MeldaRix.Libraries.StorageCenter;
using System;

namespace ConfigService
{
    /// <summary>
    /// Request checks of the config service site (written from its callers; the same rules as the
    /// new config service's ConfigServiceUtils).
    /// </summary>
    public static class Utils
    {
        private static readonly ILogger _logger = new SzcLogger<ConfigServiceAuthenticationAttribute>();

        /// <summary>
        /// A missing key, an unparsable value or any non-zero number leaves validation on; only an
        /// exact 0 turns it off.
        /// </summary>
        public static bool ValidateRequests
        {
            get
            {
                bool r = true;
                try
                {
                    if (int.Parse(System.Configuration.ConfigurationManager.AppSettings["ValidateRequests"].Trim()) == 0)
                        r = false;
                }
                catch (Exception ex)
                {
                    _logger.LogError("ConfigService.Utils::ValidateRequests Exception: ({0}) {1}", ex.Message, ex.StackTrace);
                }
                return r;
            }
        }

        /// <summary>
        /// False when the config service is not configured, when the registry value is missing, or
        /// when it does not parse as a bool.
        /// </summary>
        public static bool IsPrimaryConfigServer()
        {
            bool retValue = false;
            try
            {
                if (ConfigServiceHelpers.IsCSConfigured())
                {
                    retValue = bool.Parse(OnPremise.getRegistryValue("isPrimaryConfigServer", null));
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "IsPrimaryConfigServer - Exception thrown");
            }
            return retValue;
        }
    }
}
