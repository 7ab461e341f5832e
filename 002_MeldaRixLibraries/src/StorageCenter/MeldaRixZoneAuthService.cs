/*
 * Decides whether the current user may configure a storage zone by fetching the user's roles from
 * the V3 API Users endpoint and checking them. The constructor fills any missing dependency with a
 * default implementation. IsAuthorizedToConfigure calls TryGetRoles and requires the AdminZones
 * role; in multi-tenant mode it also requires AdminCanAdministerCustomerAccount. A denied role
 * check stores its message through the on-premise wrapper's last-error setter and logs it. A
 * failed or throwing role lookup simply yields false.
 */
using log4net;
using Newtonsoft.Json;
using MeldaRix.Libraries.StorageCenter.V3APIUtils;
using System;
using System.Collections.Generic;
using System.Net.Http;
using MeldaRix.Libraries.Common;
using MeldaRix.StorageCenter.Common.Configuration;

namespace MeldaRix.Libraries.StorageCenter
{
    public class MeldaRixZoneAuthService : IMeldaRixZoneAuthService
    {
        #region private members
        private readonly IProxyServiceHelpers _proxyServiceHelpers;
        private readonly IMeldaRixAuthService _meldaRixAuthService;
        private readonly IOnPremiseWrapper _onPremiseWrapper;
        private readonly IConfigurationWrapper _configurationWrapper;
        #endregion

        public MeldaRixZoneAuthService(IProxyServiceHelpers proxyServiceHelpers = null, IMeldaRixAuthService meldaRixAuthService = null, IOnPremiseWrapper onPremiseWrapper = null, IConfigurationWrapper configurationWrapper = null)
        {
            _proxyServiceHelpers = proxyServiceHelpers ?? new ProxyServiceHelpers();
            // The default auth service is built on the same proxy helper instance that TryGetRoles
            // later uses to set the URL and send the request.
            _meldaRixAuthService = meldaRixAuthService ?? new MeldaRixAuthService(_proxyServiceHelpers);
            _onPremiseWrapper = onPremiseWrapper ?? new OnPremiseWrapper();
            _configurationWrapper = configurationWrapper ?? new ConfigurationWrapper();
        }

        public bool IsAuthorizedToConfigure()
        {
            LogManager.WriteLog1(LogLevel.Normal, LogMessageType.Information, "StorageCenter.MeldaRixZoneAuthService::IsAuthorizedToConfigure Enter");
             
            // When TryGetRoles returns false it has already logged the failure, so nothing more is
            // recorded here before returning false.
            if (TryGetRoles(out var roleList))
            {
                // A null role list, which happens when the response has no Roles value, is treated
                // as lacking AdminZones through the ?? false fallback.
                if(roleList?.Contains("AdminZones") ?? false)
                {
                    // Single-tenant needs only AdminZones; for example, roles ["AdminZones"] with
                    // multi-tenant on fail here and fall through to the multi-tenant error.
                    if(!_configurationWrapper.IsMultiTenant() || roleList.Contains("AdminCanAdministerCustomerAccount"))
                    {
                        LogManager.WriteLog1(LogLevel.Normal, LogMessageType.Information, "StorageCenter.MeldaRixZoneAuthService::IsAuthorizedToConfigure Exit");
                        return true;
                    }
                    var lastErrorMsgMultitenant = "User not authorized to configure MultiTenant StorageZone";
                    _onPremiseWrapper.SetLastErrorMessage(lastErrorMsgMultitenant);
                    LogManager.WriteLog(LogLevel.High, LogMessageType.Error, "Authorization Error: " + lastErrorMsgMultitenant);
                }
                else
                {
                    var lastErrorMsg = "User not authorized to configure StorageZone";
                    _onPremiseWrapper.SetLastErrorMessage(lastErrorMsg);
                    LogManager.WriteLog(LogLevel.High, LogMessageType.Error, "Authorization Error: " + lastErrorMsg);
                }
            }
            return false;
        }

        private bool TryGetRoles(out List<string> roleList)
        {
            roleList = null;
            try
            {
                var meldaRixV3ApiBaseUrl = _meldaRixAuthService.GetMeldaRixV3ApiBaseUrl(null);
                using (var httpClient = _meldaRixAuthService.CreateHttpClient(meldaRixV3ApiBaseUrl, _onPremiseWrapper.GetAuthID()))
                {
                    // The URL is set on the helper instance before the request is issued through
                    // that same instance.
                    _proxyServiceHelpers.SetUrl($"{meldaRixV3ApiBaseUrl}/Users");
                    using (var httpResponseMessage = _proxyServiceHelpers.GetRequest(httpClient, null))
                    {
                        if (httpResponseMessage.IsSuccessStatusCode)
                        {
                            // Result blocks synchronously until the response body has been read.
                            var response = SafeJsonConverter.Deserialize(httpResponseMessage.Content.ReadAsStringAsync().Result);
                            // Roles is read dynamically; a body without Roles still returns true,
                            // with a null roleList.
                            dynamic content = response;var responseContent = content?.Roles;
                            roleList = responseContent?.ToObject<List<string>>();
                            return true;
                        }

                        // A non-success body is parsed as ErrorContent, and its message.value
                        // becomes the last error message and the log text.
                        var errorResponse = SafeJsonConverter.Deserialize<ErrorContent>(httpResponseMessage.Content.ReadAsStringAsync().Result);
                        _onPremiseWrapper.SetLastErrorMessage(errorResponse.message.value);
                        LogManager.WriteLog(LogLevel.High, LogMessageType.Error, "Failed to Authorize: " + errorResponse.message.value);
                        return false;
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception, including one from parsing the error body, is logged and turned
                // into false without setting a last error message.
                LogManager.WriteLog(LogLevel.High, LogMessageType.Error, $"Exception: \n{ex} \n{ex.Message} \n{ex.StackTrace}");
                return false;
            }
        }
        
    }
}
