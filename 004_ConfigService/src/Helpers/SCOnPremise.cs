using Microsoft.Extensions.Logging;
using MeldaRix.Libraries.Logging;
using MeldaRix.StorageCenter.ConfigService.BusinessLogic.Models;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Net;
using System.Net.Configuration;
using System.Web.Configuration;

namespace ConfigService.Helpers
{
    /// <summary>
    /// Static helpers for reading and writing the site's configuration file; the protected
    /// constructor keeps the class from being created from outside.
    /// </summary>
    public class SCOnPremise
    {
        private static readonly ILogger<SCOnPremise> _logger = new SzcLogger<SCOnPremise>();

        protected SCOnPremise() { }

        #region AppSettings

        /// <summary>
        /// Reads a value from the configuration file (web.config)
        /// </summary>
        /// <param name="key">key to lookup</param>
        /// <returns>configured value; Empty string if key not found</returns>
        public static string ReadFromConfigFile(string key)
        {
            _logger.LogDebug($"StorageCenter.OnPremise::ReadFromConfigFile({key})");
            var value = string.Empty;

            try
            {
                var config = WebConfigurationManager.OpenWebConfiguration("~");
                if (config.AppSettings.Settings[key] != null)
                {
                    value = config.AppSettings.Settings[key].Value;
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "An error occurred");
            }

            return value;
        }

        /// <summary>
        /// Saves a value to the configuration file (web.config)
        /// </summary>
        /// <param name="key">key to lookup</param>
        /// <param name="value">value to save</param>
        /// <param name="append">flag to indicate if the value should replace the existing value(s) in the config file</param>
        public static bool SaveToConfigFile(string key, string value, bool append = false)
        {
            _logger.LogDebug("StorageCenter.OnPremise::SaveToConfigFile Enter");

            try
            {
                var config = WebConfigurationManager.OpenWebConfiguration("~");
                // Replace mode removes the key before adding it, so the saved value is exactly the
                // given one and not a merge with the old value.
                if (!append)
                {
                    if (config.AppSettings.Settings[key] != null)
                    {
                        config.AppSettings.Settings.Remove(key);
                    }
                    config.AppSettings.Settings.Add(key, value);
                }
                else
                {
                    // DEVNOTE: This step should only be necessary for "allowable-top-level-app-domains" setting. 
                    // Keep an eye out if other updates are being appended in the future.
                    // For distinct operations, please use different KeyValue identifiers to prevent the need for this operation.
                    var currentSplitByCommaSemicolonPipe = config.AppSettings.Settings[key].Value.Split(',', ';', '|').Select(s => s.Trim()).ToList();
                    // The comparison is exact and case-sensitive, so re-adding an existing host
                    // leaves the file unchanged.
                    if (!currentSplitByCommaSemicolonPipe.Contains(value))
                    {
                        // Adding to a key that already exists appends the value to the existing
                        // one, comma-separated, rather than replacing it.
                        config.AppSettings.Settings.Add(key, value);
                    }
                }

                // Only modified elements are written, and the section is then refreshed so later
                // reads in this process see the new value.
                config.Save(ConfigurationSaveMode.Modified);
                ConfigurationManager.RefreshSection("appSettings");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "An error occurred");
                return false;
            }

            _logger.LogDebug("StorageCenter.OnPremise::SaveToConfigFile Exit");
            return true;
        }

        #endregion

        #region Proxy

        /// <summary>
        /// Attempts to add a domain property to the configuration file (web.config) allowable-top-level-app-domains
        /// </summary>
        /// <param name="externalAddress">new external address with domain information</param>
        /// <returns>indicator of success or failure to configure</returns>
        public static bool TryConfigureTopLevelDomainsForProxyAccess(string externalAddress)
        {
            var failureResponse = "Failed to add external address to allowed domains.";
            try
            {
                string rootAllowedHost = new Uri(externalAddress).Host;
                // The short-circuit means localhost is only added after the external host was
                // saved successfully.
                if (!SaveToConfigFile("allowable-top-level-app-domains", rootAllowedHost, append: true)
                    || !SaveToConfigFile("allowable-top-level-app-domains", "localhost", append: true))
                {
                    _logger.LogError(failureResponse);
                    return false;
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, failureResponse);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Sets the web.config default proxy
        /// </summary>
        /// <param name="proxyAddress">null or empty to disable default proxy</param>
        /// <param name="proxyPort">Optional, but still required to make a valid proxy definition. Can use typical HTTP / HTTPS port numbers, or a specific port</param>
        /// <param name="bypassOnLocal">Optional. Default value = true.</param>
        /// <param name="bypassAddresses">Optional. A check will NOT be made against these addresses for the proxy.</param>
        public static BaseActionResult SetProxyWebConfig(string proxyAddress, string proxyPort = "80", bool bypassOnLocal = true, string bypassAddresses = "")
        {
            _logger.LogDebug($"SetProxyWebConfig Enter. {proxyAddress}:{proxyPort}, {bypassOnLocal}, {bypassAddresses ?? string.Empty}");
            var response = new BaseActionResult();
            try
            {
                var currentConfiguration = WebConfigurationManager.OpenWebConfiguration("~");

                // If the system.net group is missing, nothing is saved and the result stays at its
                // default IsSuccess value.
                if ((currentConfiguration.GetSectionGroup("system.net") is NetSectionGroup section))
                {
                    // update the section
                    section.Sections.Remove("defaultProxy");
                    // A null, empty or whitespace-only address turns the default proxy off instead
                    // of clearing it.
                    section.DefaultProxy.Enabled = !string.IsNullOrWhiteSpace(proxyAddress);
                    if (section.DefaultProxy.Enabled)
                    {
                        // Bypass entries are separated by semicolons, and empty entries are
                        // dropped. A null list gives no bypass entries.
                        var formatedBypassAddressCollection = bypassAddresses?.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);

                        // The WebProxy parses the address and the port together, so a malformed
                        // combination throws and is reported as a failed save.
                        var proxyLookup = new WebProxy($"{proxyAddress}:{proxyPort}", bypassOnLocal, formatedBypassAddressCollection);

                        section.DefaultProxy.Proxy.ProxyAddress = proxyLookup.Address;
                        section.DefaultProxy.Proxy.BypassOnLocal = proxyLookup.BypassProxyOnLocal ? System.Net.Configuration.ProxyElement.BypassOnLocalValues.True : System.Net.Configuration.ProxyElement.BypassOnLocalValues.False;
                        foreach (var item in proxyLookup.BypassList)
                        {
                            section.DefaultProxy.BypassList.Add(new System.Net.Configuration.BypassElement(item));
                        }
                    }

                    currentConfiguration.Save();
                    response.IsSuccess = true;

                    // refresh
                    ConfigurationManager.RefreshSection("system.net");
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "SetProxyWebConfig error");
                response.IsSuccess = false;
                response.Message = "Failed to save proxy settings to the config file.";
            }
            _logger.LogDebug("SetProxyWebConfig Exit.");
            return response;
        }
        #endregion
    }
}
