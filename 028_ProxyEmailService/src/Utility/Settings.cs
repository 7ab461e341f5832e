using System.Configuration;
using log4net;

namespace ProxyEmailService.Utility
{
    /// <summary>
    /// The service's settings from its app.config (appSettings), with the defaults the service uses when a key is
    /// absent.
    /// </summary>
    public static class Settings
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(Settings));

        private static readonly string[] Keys =
        {
            "isRegisteredCheckIntervalSeconds",
            "maxFailedDeliveries",
            "SmtpSendEmailTimeoutSeconds",
            "MonitoringTimeWindowHours",
            "EmailTopicName",
            "MaxConcurrentCalls"
        };

        /// <summary>Service Bus namespace holding the e-mail topic (not logged: it carries the access key).</summary>
        public static string ServiceBusConnectionString => ConfigurationManager.AppSettings["ServiceBusConnectionString"];

        /// <summary>Topic the cloud puts the zones' e-mails on; each zone reads its own subscription (named by zone id).</summary>
        public static string EmailTopicName => ConfigurationManager.AppSettings["EmailTopicName"] ?? "emails";

        public static int MaxConcurrentCalls => int.TryParse(ConfigurationManager.AppSettings["MaxConcurrentCalls"], out var n) ? n : 1;

        /// <summary>Logs the settings in force.</summary>
        public static void Dump()
        {
            foreach (var key in Keys)
            {
                Log.InfoFormat("Settings: {0} = {1}", key, ConfigurationManager.AppSettings[key] ?? "(default)");
            }
            Log.InfoFormat("Settings: ServiceBusConnectionString {0}", string.IsNullOrEmpty(ServiceBusConnectionString) ? "not set" : "set");
        }
    }
}
