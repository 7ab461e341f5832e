/*
 * Manages outbound proxy settings stored as registry values through IOnPremiseWrapper.
 * ValidateProxyConfiguration only checks its inputs and writes nothing. Each Set method writes one
 * registry key and the matching Get method reads the same key back, so a Set and its Get must use
 * identical key names. Boolean settings are stored as the strings "true" and "false", and
 * validation failures are logged and returned as BaseActionResult values instead of thrown.
 */
using System;
using System.Security;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;
using MeldaRix.Libraries.ConfigService.Models;
using MeldaRix.Libraries.Logging;
using MeldaRix.Libraries.Security;
using MeldaRix.Libraries.StorageCenter;
using MeldaRix.Libraries.StorageCenter.Security;
using MeldaRix.Libraries.StorageCenter.ServiceBus;
using MeldaRix.Libraries.StorageCenter.Setup;
using MeldaRix.StorageCenter.ConfigService.BusinessLogic.Interfaces;
using MeldaRix.StorageCenter.ConfigService.BusinessLogic.Models;

namespace MeldaRix.StorageCenter.ConfigService.BusinessLogic.Services
{
    public interface INetworkingService
    {
        BaseActionResult ValidateProxyConfiguration(string address, string port, 
                string username, string password, string bypassList, string authMode);
        bool EnableProxy(bool enable);
        bool SetProxyAuthentication(string authMode);
        bool SetProxyAddress(string address);
        bool SetProxyPort(string port);
        bool SetProxyUserName(string userName);
        bool SetProxyPassword(string password);
        bool SetProxyDomain(String domain);
        bool EnableProxyBypassLocal(bool enable);
        bool SetProxyBypassList(string bypassList);
        string GetProxyAddress(string defaultValue = null);
        string GetProxyPort(string defaultValue = null);
        string GetProxyAuthentication(string defaultValue = null);
        string GetProxyUserName(string defaultValue = null);
        string GetProxyDomain(string defaultValue = null);
        string IsProxyBypassLocalEnabled(string defaultValue = null);
        string GetProxyBypassList(string defaultValue = null);
        bool IsProxyConfigured();
    }

    public class NetworkingService : INetworkingService
    {
        private readonly IOnPremiseWrapper _onPremiseWrapper;
        private readonly ILogger<NetworkingService> _logger;

        /// <summary>
        /// Uses the concrete registry wrapper and logger; the second constructor accepts
        /// replacements and rejects null for either.
        /// </summary>
        public NetworkingService()
            : this(new OnPremiseWrapper(), new SzcLogger<NetworkingService>())
        {
        }

        public NetworkingService(IOnPremiseWrapper onPremiseWrapper, ILogger<NetworkingService> logger)
        {
            _onPremiseWrapper = onPremiseWrapper ?? throw new ArgumentNullException(nameof(onPremiseWrapper));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        /// <summary>
        /// Checks run in a fixed order and the first failure is returned: port, address, username,
        /// password, then bypass list. An input with both a bad port and a bad address therefore
        /// reports only the port.
        /// </summary>
        public BaseActionResult ValidateProxyConfiguration(string address, string port, 
            string username, string password, string bypassList, string authMode)
        {
            if (!IsValidTcpPort(port))
            {
                return ErrorActionResult("Invalid Proxy Port.", "Invalid Proxy Port: " + port);
            }

            // Uri.CheckHostName returns Unknown for null, empty or malformed text. A DNS name or
            // IP literal passes, while text containing a space fails.
            if (Uri.CheckHostName(address) == UriHostNameType.Unknown)
            {
                return ErrorActionResult("Invalid Proxy Address.");
            }

            // Credentials are required only when an auth mode is given and is not exactly "None".
            // The comparison is case-sensitive, so "none" still demands a username and a password.
            if (!String.IsNullOrWhiteSpace(authMode) && authMode != "None" && String.IsNullOrWhiteSpace(username))
            {
                return ErrorActionResult("Invalid Proxy Username.");
            }

            if (!String.IsNullOrWhiteSpace(authMode) && authMode != "None" && String.IsNullOrWhiteSpace(password))
            {
                return ErrorActionResult("Invalid Proxy password.");
            }

            // A failed bypass check is returned as it is, keeping its own message for the caller.
            var bypassValidationResultModel = IsValidBypassList(bypassList);
            if (!bypassValidationResultModel.IsSuccess)
            {
                return bypassValidationResultModel;
            }

            return SuccessActionResult();
        }

        public bool EnableProxy(bool enable)
        {
            // Writes the text "true" or "false" rather than a bool, so readers of ProxyEnabled
            // must parse the string.
            return _onPremiseWrapper.SetRegistryValue("ProxyEnabled", (enable ? "true" : "false"));
        }

        public bool SetProxyAuthentication(string authMode)
        {
            return _onPremiseWrapper.SetRegistryValue("ProxyAuthentication", authMode);
        }

        public bool SetProxyAddress(string address)
        {
            return _onPremiseWrapper.SetRegistryValue("ProxyAddress", address);
        }

        public bool SetProxyPort(string port)
        {
            return _onPremiseWrapper.SetRegistryValue("ProxyPort", port);
        }

        public bool SetProxyUserName(string userName)
        {
            return _onPremiseWrapper.SetRegistryValue("ProxyUsername", userName);
        }

        public bool SetProxyPassword(string password)
        {
            return _onPremiseWrapper.SetRegistryValue("ProxyPassword", password);
        }

        public bool SetProxyDomain(String domain)
        {
            return _onPremiseWrapper.SetRegistryValue("ProxyDomain", domain);
        }

        public bool EnableProxyBypassLocal(bool enable)
        {
            return _onPremiseWrapper.SetRegistryValue("ProxyByPassLocalEnabled", enable ? "true" : "false");
        }

        public bool SetProxyBypassList(string bypassList)
        {
            // Stores the raw ';'-separated list as given; only ValidateProxyConfiguration splits
            // and checks its entries.
            return _onPremiseWrapper.SetRegistryValue("ProxyByPassList", bypassList);
        }

        public string GetProxyAddress(string defaultValue = null)
        {
            return _onPremiseWrapper.GetRegistryValue("ProxyAddress", defaultValue);
        }

        public string GetProxyPort(string defaultValue = null)
        {
            return _onPremiseWrapper.GetRegistryValue("ProxyPort", defaultValue);
        }

        public string GetProxyAuthentication(string defaultValue = null)
        {
            return _onPremiseWrapper.GetRegistryValue("ProxyAuthentication", defaultValue);
        }

        public string GetProxyUserName(string defaultValue = null)
        {
            return _onPremiseWrapper.GetRegistryValue("ProxyUsername", defaultValue);
        }

        public string GetProxyDomain(string defaultValue = null)
        {
            return _onPremiseWrapper.GetRegistryValue("ProxyDomain", defaultValue);
        }

        public string IsProxyBypassLocalEnabled(string defaultValue = null)
        {
            // Returns the stored string, such as "true", without parsing it into a bool.
            return _onPremiseWrapper.GetRegistryValue("ProxyByPassLocalEnabled", defaultValue);
        }

        public string GetProxyBypassList(string defaultValue = null)
        {
            return _onPremiseWrapper.GetRegistryValue("ProxyByPassList", defaultValue);
        }

        public bool IsProxyConfigured()
        {
            return _onPremiseWrapper.IsProxyConfigured();
        }


        /// <summary>
        /// Accepts integer text from 1 to 65535: "8080" passes, while "0", "65536", "abc" and null
        /// fail.
        /// </summary>
        private bool IsValidTcpPort(string portText)
        {
            int portNumber;
            return int.TryParse(portText, out portNumber) && 0 < portNumber && portNumber <= 65535;
        }

        private BaseActionResult IsValidBypassList(string bypassListStr)
        {
            if (bypassListStr != null)
            {
                // Entries are split on ';' with empty ones dropped, so "a;;b;" checks only "a" and
                // "b".
                var bypassList = bypassListStr.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                foreach (var str in bypassList)
                {
                    // Each entry must compile as a .NET regular expression, not as a wildcard
                    // pattern. For example, "*.local" throws because its quantifier follows
                    // nothing.
                    try
                    {
                        // Trivial way to test validity.
                        var regex = new Regex(str);
                    }
                    catch (Exception e)
                    {
                        _logger.LogDebug(e, "Networking.IsValidBypassList() Parse error on entry, '" + str + "'.");
                        // The user sees the offending entry, while the error log receives the
                        // generic "Invalid bypass list." text, because ErrorActionResult logs the
                        // internal message when one is given.
                        return ErrorActionResult("Invalid regular expression string: " + str, "Invalid bypass list.");
                    }
                }
            }

            // For success case; either no bypass list or all valid.
            return SuccessActionResult();
        }

        /// <summary>
        /// Logs internalErrorMessage when it is non-empty, otherwise the user message. It returns
        /// only the user message to the caller, with IsSuccess false.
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
