/*
 * Holds the configuration that zone id completion and co-authoring checks read. The class is
 * partial, and its other methods also read this configuration.
 */
using System;
using System.Text.RegularExpressions;
using log4net;
using MeldaRix.Libraries.Common;
using MeldaRix.Storage.Wopi.Models.BaseInfo;
using MeldaRix.Storage.Wopi.Server.BusinessLogic.Configuration;
using MeldaRix.Storage.Wopi.Server.BusinessLogic.Extensions;
using MeldaRix.Storage.Wopi.Server.BusinessLogic.Operations;
using MeldaRix.Storage.Wopi.Server.BusinessLogic.Security;
using MeldaRix.Storage.Wopi.Server.BusinessLogic.Security.Jwt;

namespace MeldaRix.Storage.Wopi.Server.BusinessLogic
{
    public partial class Utils : IUtils
    {
        private readonly IConfig _config;

        public Utils(IConfig config)
        {
            _config = config;
        }
        /// <summary>
        /// A zone id that is null, blank or lacks '*' gets the bot id appended: the given botId, or
        /// the configured one when botId is null. For example, "abc" with botId "xyz" gives
        /// "abcxyz". A zone id that already contains '*' is returned unchanged.
        /// </summary>
        public string GetCompleteZoneId(string zoneId, string botId = null)
        {
            if (string.IsNullOrWhiteSpace(zoneId) || !zoneId.Contains("*"))
            {
                return zoneId + (botId ?? _config.BotId);
            }
            return zoneId;
        }

        /// <summary>
        /// Co-authoring is used only when both the configuration and the caller allow it; an unset
        /// configuration value counts as false.
        /// </summary>
        public bool ShouldWorkInCoAuthMode(bool coauthEnabled) => _config.CoauthEnabled.GetValueOrDefault() && coauthEnabled;
        /// <summary>
        /// Matches ids made only of ASCII letters, digits, underscores and hyphens, with at least
        /// one character.
        /// </summary>
        public static Regex FileIdRegex = new Regex("^[0-9a-zA-Z_-]+$", RegexOptions.Compiled | RegexOptions.IgnoreCase);

    }
}
