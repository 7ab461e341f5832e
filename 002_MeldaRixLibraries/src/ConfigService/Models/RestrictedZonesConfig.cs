namespace MeldaRix.Libraries.ConfigService.Models
{
    /// <summary>
    /// Restricted-zone settings kept by the config service: the zone's SMTP server for the proxy e-mail
    /// service (values as text, as the config service stores them) and the zone's service account.
    /// </summary>
    public class RestrictedZonesConfig
    {
        public string smtpServer { get; set; }
        public string smtpPort { get; set; }
        public string smtpUsername { get; set; }
        /// <summary>AES-encrypted with the registry passphrase (OnPremise.EncryptKeyAES).</summary>
        public string smtpPassword { get; set; }
        public string smtpAlwaysUseSsl { get; set; }
        public string smtpAuthentication { get; set; }
        public string smtpEmailAddress { get; set; }
        public string smtpConfigured { get; set; }
        public string serviceAccountUsername { get; set; }
        public string serviceAccountPassword { get; set; }
    }
}
