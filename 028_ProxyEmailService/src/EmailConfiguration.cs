/*
 * Builds the SMTP settings for outgoing mail from the restricted-zones configuration. Get reads
 * the remote config server first. It tries the local one only when that returns null and this host
 * is not the primary config server. Each missing setting then falls back to a default, and a
 * stored SMTP password is decrypted with the pass phrase read by
 * OnPremise.GetPassPhraseFromRegistry. ToString produces a log line that leaves the password out.
 */
using System;
using System.Text;
using log4net;
using MeldaRix.Libraries;
using MeldaRix.Libraries.StorageCenter;

namespace ProxyEmailService
{
    public class EmailConfiguration
    {
        private static readonly ILog Log = log4net.LogManager.GetLogger(typeof (EmailConfiguration));

        public string ServerAddress { get; private set; }
        public int ServerPort { get; private set; }
        public string Username { get; private set; }
        public string Password { get; private set; }
        public bool UseSsl { get; private set; }
        public string AuthenticationMode { get; private set; }
        public string FromEmailAddress { get; private set; }

        public static EmailConfiguration Get()
        {
            Log.Debug("EmailConfiguration.Get() entry");

            // If neither server supplies a configuration, every property takes its default: empty
            // server, port 25, empty username and password, no SSL, "Default" authentication and
            // an empty from address.
            var config = ConfigServiceHelpers.GetRestrictedZonesConfigfromCS(ConfigServiceHelpers.ConfigServerType.RemoteConfigServer, true) ??
                         (!ConfigServiceHelpers.IsPrimaryConfigServer() ? ConfigServiceHelpers.GetRestrictedZonesConfigfromCS(ConfigServiceHelpers.ConfigServerType.LocalConfigServer, true) : null);
            var secret = OnPremise.GetPassPhraseFromRegistry();

            // A non-numeric smtpPort makes Convert.ToInt32 throw, so Get fails instead of falling
            // back. UseSsl is true only for a case-insensitive "true": "TRUE" gives true and "yes"
            // gives false.
            return new EmailConfiguration
            {
                ServerAddress = config?.smtpServer ?? "",
                ServerPort = Convert.ToInt32(config?.smtpPort ?? "25"),
                Username = config?.smtpUsername ?? "",
                Password = string.IsNullOrEmpty(config?.smtpPassword) ? "" : OnPremise.DecryptKeyAES(config?.smtpPassword, secret, true),
                UseSsl = (config?.smtpAlwaysUseSsl ?? "false").Equals("true", StringComparison.OrdinalIgnoreCase),
                AuthenticationMode = config?.smtpAuthentication ?? "Default",
                FromEmailAddress = config?.smtpEmailAddress ?? ""
            };
        }

        public override string ToString()
        {
            return new StringBuilder()
                .AppendFormat("server: {0}:{1} ", ServerAddress, ServerPort)
                .AppendFormat("username: {0} ", Username)
                .AppendFormat("ssl: {0} ", UseSsl)
                .AppendFormat("auth: {0} ", AuthenticationMode)
                .AppendFormat("from: {0}", FromEmailAddress)
                .ToString();
        }
    }
}
