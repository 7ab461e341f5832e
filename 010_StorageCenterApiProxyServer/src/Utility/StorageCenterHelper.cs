/*
 * Redirects an upload's finish callback to this proxy service. When the local-callback setting is
 * on and the decrypted encparams carry an onfinishurl, the URL's prefix through /proxyservice/ is
 * swapped for the configured service URL and zsigz is dropped. The parameters are then
 * re-encrypted with the zone secret back into encparams, and baseappurl is rewritten the same way.
 * The same collection is returned, changed in place.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Web;
using log4net;
using LogManager = log4net.LogManager;
using log4net.Appender;
using log4net.Layout;
using Microsoft.Win32;
using MeldaRix.Api.Client.Extensions;
using MeldaRix.Api.Client.Security.Cryptography;
using MeldaRix.Api.Models;
using MeldaRix.Libraries;
using MeldaRix.Libraries.StorageCenter;
using MeldaRix.Libraries.Common.Extensions;
using File = MeldaRix.Api.Models.File;

namespace StorageCenter.Api.Proxy.Server.Utility
{
    public static class StorageCenterHelper
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(StorageCenterHelper));

	    public static NameValueCollection GetTweakedUploadQueryParams(NameValueCollection qparams, bool canUseAes = false)
	    {
	        if (AppSettings.UseLocalUploadCallbackUrl)
	        {
	            NameValueCollection decryptedParams = Utils.GetDecryptedEncParams(qparams, canUseAes);
                var onFinishUrl = decryptedParams["onfinishurl"];
                
                if (!string.IsNullOrWhiteSpace(onFinishUrl))
                {
                    var serviceUrl = OnPremise.getRegistryValue("ProxyServiceUrl", "http://localhost/ProxyService/");
                    // Forces exactly one trailing slash, replacing the one the pattern below
                    // consumes.
                    serviceUrl = serviceUrl.TrimEnd('/').Append("/");
                    // The greedy, case-insensitive match replaces everything up to the last
                    // /proxyservice/, so a URL ending in /ProxyService/done becomes the service
                    // URL followed by done.
                    onFinishUrl = Regex.Replace(onFinishUrl, "^.+/proxyservice/", serviceUrl, RegexOptions.Compiled | RegexOptions.IgnoreCase);
                    decryptedParams.Remove("onfinishurl");
                    decryptedParams["onfinishurl"] = onFinishUrl;
                    decryptedParams.Remove("zsigz");

                    // Values are URL-encoded, keys are not.
                    var passthroughParams = decryptedParams.Cast<string>().Select(key => string.Format("{0}={1}", key, HttpUtility.UrlEncode(decryptedParams[key])));
                    // Any encparams= text is stripped because the value is stored under that key
                    // directly.
                    var passthroughParamsUrl = Utils.EncryptQueryParameter(string.Join("&", passthroughParams), OnPremise.GetZoneSecret(), OnPremise.GetZoneID(), canUseAes).Replace("encparams=", "");

	                qparams.Remove("encparams");
	                qparams["encparams"] = passthroughParamsUrl;

                    var baseAppUrl = qparams["baseappurl"];
                    if (!string.IsNullOrEmpty(baseAppUrl))
                    {
                        serviceUrl = serviceUrl.TrimEnd('/'); // signature cannot contain trailing slash
                        // The pattern has no trailing slash, so the rest of baseappurl keeps its
                        // own leading slash after the trimmed service URL.
                        baseAppUrl = Regex.Replace(baseAppUrl, "^.+/proxyservice", serviceUrl, RegexOptions.Compiled | RegexOptions.IgnoreCase);
                        qparams.Remove("baseappurl");
                        qparams["baseappurl"] = baseAppUrl;
                    }
                }
	        }
	        return qparams;
	    }
    }
}
