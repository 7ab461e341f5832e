/*
 * Validates, tests, stores and reads back the SMTP settings held in the restricted zones
 * configuration. StoreEmailConfiguration fetches the whole configuration from the primary config
 * server through IConfigServiceWrapper and overwrites only the SMTP fields. It encrypts the
 * password with the registry passphrase and sends the full object back, so non-SMTP fields survive
 * the update, and GetDecryptedPassword reverses the encryption with the same passphrase.
 * SendTestEmail uses the supplied settings directly and stores nothing, and each validation or
 * send failure is logged and returned as a BaseActionResult rather than thrown.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Net;
using System.Net.Http;
using System.Net.Mail;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using MeldaRix.Libraries.ConfigService.Models;
using MeldaRix.Libraries.Logging;
using MeldaRix.Libraries.StorageCenter;
using MeldaRix.Libraries.StorageCenter.ServiceBus;
using MeldaRix.Libraries.StorageCenter.StaticWrappers;
using MeldaRix.StorageCenter.ConfigService.BusinessLogic.Interfaces;
using MeldaRix.StorageCenter.ConfigService.BusinessLogic.Models;

namespace MeldaRix.StorageCenter.ConfigService.BusinessLogic.Services
{
    public interface ISmtpConfigService
    {
        Task<BaseActionResult> ValidateAzureServiceBusReachability();
        BaseActionResult ValidateEmailConfiguration(string fromEmailAddress, string mailServer, 
                string userName, string password);
        BaseActionResult SendTestEmail(string toEmailAddress, string fromEmailAddress, string subject, 
                string body, string mailServer, string port, string userName, 
                string password, string authMode, bool alwaysUseSsl);
        BaseActionResult StoreEmailConfiguration(string fromEmailAddress, string mailServer, 
                string port, string userName, string password, string authMode, bool alwaysUseSsl);
        RestrictedZonesConfig GetEmailConfiguration();
        string GetDecryptedPassword(string encryptedPassword);
        bool IsPrimaryConfigServer();
        bool IsRZEnabled();
        BaseActionResult ValidateTestEmail(string testFromAddress);
    }

    public class SmtpConfigService : ISmtpConfigService
    {
        private readonly IOnPremiseWrapper _onPremiseWrapper;
        private readonly IConfigServiceWrapper _configServiceWrapper;
        private readonly ILogger<SmtpConfigService> _logger;

        /// <summary>
        /// Builds the concrete registry, config service and logger dependencies; the other
        /// constructor accepts replacements and rejects null for any of them.
        /// </summary>
        public SmtpConfigService()
            : this(new OnPremiseWrapper(), new ConfigServiceWrapper(), new SzcLogger<SmtpConfigService>())
        {
        }

        public SmtpConfigService(IOnPremiseWrapper onPremiseWrapper, IConfigServiceWrapper configServiceWrapper, ILogger<SmtpConfigService> logger)
        {
            _onPremiseWrapper = onPremiseWrapper ?? throw new ArgumentNullException(nameof(onPremiseWrapper));
            _configServiceWrapper = configServiceWrapper ?? throw new ArgumentNullException(nameof(configServiceWrapper));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        /// <summary>
        /// Treats the endpoint as reachable only if an HTTP GET completes within five seconds with
        /// a success status. A timeout, a DNS or connection failure, or a non-success status raised
        /// by EnsureSuccessStatusCode all land in the catch and yield the error result.
        /// </summary>
        public async Task<BaseActionResult> ValidateAzureServiceBusReachability()
        {
            const string url = "http://watchdog.servicebus.windows.net";
            const int timeoutSeconds = 5;

            try
            {
                var httpClient = new HttpClient()
                {
                    Timeout = TimeSpan.FromSeconds(timeoutSeconds)
                };
                var response = await httpClient.GetAsync(url).ConfigureAwait(false);
                response.EnsureSuccessStatusCode();
                return SuccessActionResult();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "ValidateAzureServiceBusReachability: Error with HTTP-ping to Azure Service Bus.");
            }

            // The user message contains an HTML anchor, so a caller that displays it as plain text
            // shows the tags.
            return ErrorActionResult("Cannot reach Azure Service Bus. Please check outbound connectivity to <a href='http://watchdog.servicebus.windows.net' target='_blank'>Service Bus</a>.");
        }

        /// <summary>
        /// Checks run in order and the first failure wins: sender blank, server blank, then a
        /// password without a username. A username without a password passes, and only after these
        /// checks is the sender parsed as a MailAddress.
        /// </summary>
        public BaseActionResult ValidateEmailConfiguration(string fromEmailAddress, string mailServer, 
                string userName, string password)
        {
            try
            {
                // Credentials are optional, if a password is provided the username must be known too
                if (string.IsNullOrWhiteSpace(fromEmailAddress))
                {
                    return ErrorActionResult("Sender Email address field cannot be empty.");
                }

                if (string.IsNullOrWhiteSpace(mailServer))
                {
                    return ErrorActionResult("SMTP server field cannot be empty.");
                }

                if (string.IsNullOrWhiteSpace(userName) && !string.IsNullOrWhiteSpace(password))
                {
                    return ErrorActionResult("You have specified a password but no username.");
                }

                // The constructed address is discarded. It exists only so that malformed input
                // such as "user@" throws FormatException, which becomes the sender-address error.
                new MailAddress(fromEmailAddress);
            }
            catch (FormatException ex)
            {
                return ErrorActionResult(string.Format("Error in the sender address: {0}", ex.Message));
            }

            return SuccessActionResult();
        }

        /// <summary>
        /// Sends a test email for UI testing. Uses supplied credentials for the test.
        /// </summary>
        /// <returns></returns>
        public BaseActionResult SendTestEmail(
                string toEmailAddress,
                string fromEmailAddress,
                string subject,
                string body,
                string mailServer,
                string port,
                string userName,
                string password,
                string authMode,
                bool alwaysUseSsl)
        {
            try
            {
                var toAddress = new MailAddress(toEmailAddress);
                var fromAddress = new MailAddress(fromEmailAddress);

                // A non-numeric port throws FormatException here, and the catch turns it into the
                // generic send error.
                int portValue = Convert.ToInt32(port);

                var mailMessage = new MailMessage(fromAddress, toAddress);
                mailMessage.Subject = String.IsNullOrEmpty(subject) ? "Test Message" : subject;
                mailMessage.Body = String.IsNullOrEmpty(body) ? "This is a test message to check whether your SMTP configuration is valid.\nThank you." : body;

                var smtp = new SmtpClient();
                smtp.Host = mailServer;
                smtp.Port = portValue;
                // Credentials are attached only when a username is given; without one the message
                // is sent with no credentials set.
                if (!String.IsNullOrEmpty(userName))
                {
                    var networkCredentials = new NetworkCredential(userName, password);
                    // For a mode other than "default" (case is ignored), the credential is added
                    // to a CredentialCache keyed by server, port and mode. The lookup with the
                    // same key then returns it for assignment.
                    if (authMode.ToLower() != "default")
                    {
                        CredentialCache cache = new CredentialCache();
                        cache.Add(mailServer, portValue, authMode, networkCredentials);
                        smtp.Credentials = cache.GetCredential(mailServer, portValue, authMode);
                    }
                    else
                    {
                        smtp.Credentials = networkCredentials;
                    }
                }

                // SSL follows only the flag. The timeout is 5000 ms, so a server that does not
                // answer in time makes Send throw into the catch.
                smtp.EnableSsl = alwaysUseSsl;
                smtp.Timeout = 5000;
                smtp.Send(mailMessage);
                smtp.Dispose();
            }
            catch (Exception ex)
            {
                var msg = String.Format("Error sending test mail to the provided address. Check the SMTP settings and the test email address. Error: {0}", ex.Message);
                return ErrorActionResult(msg);
            }

            return SuccessActionResult();
        }

        public BaseActionResult StoreEmailConfiguration(string fromEmailAddress, string mailServer, 
                string port, string userName, string password, string authMode, bool alwaysUseSsl)
        {
            _logger.LogDebug("StoreEmailConfiguration - Enter");

            RestrictedZonesConfig restrictedZonesConfig = _configServiceWrapper.GetRestrictedZonesConfigfromCS(ConfigServiceHelpers.ConfigServerType.Primary, true); // get all for updation

            // When nothing is fetched, a fresh config is built and its service account username
            // and password are set to empty strings before the SMTP fields are filled.
            if (restrictedZonesConfig == null)
            {
                restrictedZonesConfig = new RestrictedZonesConfig();
                restrictedZonesConfig.serviceAccountUsername = "";
                restrictedZonesConfig.serviceAccountPassword = "";
            }
            restrictedZonesConfig.smtpEmailAddress = fromEmailAddress; ;
            // Booleans are stored as the strings "true" or "false", like the other string-typed
            // fields of this config.
            restrictedZonesConfig.smtpAlwaysUseSsl = alwaysUseSsl ? "true" : "false";
            restrictedZonesConfig.smtpPort = port;
            restrictedZonesConfig.smtpServer = mailServer;
            restrictedZonesConfig.smtpUsername = userName;
            // The password goes through GetEncryptedPassword, so a blank password is stored as an
            // empty string rather than encrypted.
            restrictedZonesConfig.smtpPassword = GetEncryptedPassword(password); ;
            restrictedZonesConfig.smtpAuthentication = authMode;
            restrictedZonesConfig.smtpConfigured = "true";

            // sent the final config as CS config.
            if (_configServiceWrapper.UpdateRZConfigUsingCS(restrictedZonesConfig))
            {
                return SuccessActionResult();
            }

            // A false from the config service update is the only failure this method reports; the
            // modified config is not saved anywhere else.
            return ErrorActionResult("Unable to store configuration.");
        }

        public RestrictedZonesConfig GetEmailConfiguration()
        {
            // Returns whatever the primary config server reports, possibly null, with the SMTP
            // password still encrypted; GetDecryptedPassword recovers it.
            return _configServiceWrapper.GetRestrictedZonesConfigfromCS(ConfigServiceHelpers.ConfigServerType.Primary, true);
        }

        public string GetDecryptedPassword(string encryptedPassword)
        {
            /* Decrypt - password*/
            string passwordPassPhrase = _onPremiseWrapper.GetPassPhraseFromRegistry();
            // The passphrase is read before the blank check. Blank or null input returns ""
            // without decrypting, mirroring GetEncryptedPassword, so a stored "" round-trips to an
            // empty password.
            if (!String.IsNullOrWhiteSpace(encryptedPassword))
            {
                return _onPremiseWrapper.DecryptKeyAES(encryptedPassword, passwordPassPhrase, Base64Encoded: true);
            }

            return "";
        }

        public bool IsPrimaryConfigServer()
        {
            // Unlike ConfigServiceUtils.IsPrimaryConfigServer, this does not check first that the
            // config service is configured. "True" or "true" gives true, while a missing value or
            // any other text gives false.
            var primaryServer = _onPremiseWrapper.GetRegistryValue("isPrimaryConfigServer", null);

            return primaryServer?.ToLower() == "true";
        }

        public bool IsRZEnabled()
        {
            return _onPremiseWrapper.IsRZEnabled(ConfigServiceHelpers.ConfigServerType.Primary);
        }

        public BaseActionResult ValidateTestEmail(string emailAddress)
        {
            // Blank input is rejected before parsing. Any exception from MailAddress, not only
            // FormatException, becomes the error result.
            if (string.IsNullOrWhiteSpace(emailAddress))
            {
                return ErrorActionResult("Test email address field cannot be empty.");
            }

            try
            {
                new MailAddress(emailAddress);
            }
            catch (Exception ex)
            {
                return ErrorActionResult(string.Format("Unable to send a test email. Error: {0}", ex.Message));
            }

            return SuccessActionResult();
        }

        /// <summary>
        /// Encrypts with the registry passphrase and asks for Base64 output. Blank input yields "",
        /// so no ciphertext is stored for an empty password.
        /// </summary>
        private string GetEncryptedPassword(string password)
        {
            string passwordPassPhrase = _onPremiseWrapper.GetPassPhraseFromRegistry();
            if (!String.IsNullOrWhiteSpace(password))
            {
                return _onPremiseWrapper.EncryptKeyAES(password, passwordPassPhrase, Base64Encoded: true);
            }

            return "";
        }

        /// <summary>
        /// Logs internalErrorMessage when it is non-empty, otherwise the user message; only the
        /// user message reaches the caller. Every caller in this class passes only the user
        /// message.
        /// </summary>
        private BaseActionResult ErrorActionResult(string userErrorMessage, string internalErrorMessage = "", ErrorCodes errorCode = ErrorCodes.None)
        {
            _logger.LogError(string.IsNullOrEmpty(internalErrorMessage) ? userErrorMessage : internalErrorMessage);

            return new BaseActionResult()
            {
                Message = userErrorMessage,
                ErrorCode = errorCode,
                IsSuccess = false
            };
        }

        private BaseActionResult SuccessActionResult()
        {
            return new BaseActionResult()
            {
                IsSuccess = true
            };
        }
    }
}
