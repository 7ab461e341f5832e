/*
 * Turns a User-Agent header into a BrowserInfo holding a browser name and a version string.
 * GetBrowserType walks an ordered chain of substring tests and returns the first name that
 * matches. GetBrowserVersion then picks a prefix from that name, or from marker words in the
 * header, and GetNextWord cuts out the token after it. Both steps answer "unknown" for a blank
 * header, for no match and for any exception, so Get does not throw on odd input. Because the
 * tests are ordered, a header that carries markers of several engines gets the name of the
 * earliest test it passes.
 */
using System;
using System.Diagnostics.CodeAnalysis;

namespace MeldaRix.StorageCenter.Web.Shared.HttpContextUtils
{
    public static class BrowserHelper
    {
        private const string UnknownBrowser = "unknown";
        /// <summary>
        /// GetNextWord returns this value on a miss, and the Edge branch compares against it to
        /// decide on a second lookup.
        /// </summary>
        private const string UnknownBrowserVersion = "unknown";

        /// <summary>
        /// The type is found first because the version lookup branches on it. Null or whitespace
        /// input yields "unknown" in both fields.
        /// </summary>
        public static BrowserInfo Get(string userAgent)
        {
            var info = new BrowserInfo();

            var browser = GetBrowserType(userAgent);
            var version = GetBrowserVersion(userAgent, browser);

            info.Browser = browser;
            info.Version = version;
            return info;
        }

        #region Browser Type / Version

        /// <summary>
        ///     Returns a string containing the browser type name to assist in browser compatibility troubleshooting based off
        ///     of the HTTP_USER_AGENT server variable.
        /// </summary>
        /// <returns>Browser type (Ex: "IE", "Chrome", "DesktopSync", etc.)</returns>
        private static string GetBrowserType(string userAgent)
        {
            if (string.IsNullOrWhiteSpace(userAgent))
            {
                return UnknownBrowser;
            }

            try
            {
                string browserType = "";

                if (userAgent.IndexOf("Edg/") > -1 || userAgent.IndexOf("Edge/") > -1)
                {
                    browserType = "Edge";
                }
                else if (userAgent.IndexOf("OPR/") > -1)
                {
                    browserType = "Opera";
                }
                else if (userAgent.IndexOf("Chrome/") > -1)
                {
                    browserType = "Chrome";
                }
                else if (userAgent.IndexOf("Firefox") > -1)
                {
                    browserType = "Firefox";
                }
                else if (userAgent.IndexOf("Opera Mini/") > -1)
                {
                    browserType = "Opera Mini";
                }
                else if (userAgent.IndexOf("Opera Mobi/") > -1)
                {
                    browserType = "Opera Mini";
                }
                else if (userAgent.IndexOf("Opera/") > -1)
                {
                    browserType = "Opera";
                }
                else if (userAgent.IndexOf("MS Web Services Client Protocol") > -1)
                {
                    browserType = ".NET";
                }
                else if (userAgent.IndexOf("Mono Web Services Client") > -1)
                {
                    browserType = "Mono";
                }
                else if (userAgent.IndexOf("IEMobile/") > -1)
                {
                    browserType = "IE Mobile";
                }
                else if (userAgent.IndexOf("MSIE") > -1)
                {
                    browserType = "IE";
                }
                else if (userAgent.IndexOf("AdobeAIR") > -1)
                {
                    browserType = "Adobe AIR";
                }
                else if (userAgent.IndexOf("Java") > -1)
                {
                    browserType = "Java";
                }
                else if (userAgent.IndexOf("Silk/") > -1)
                {
                    browserType = "Silk";
                }
                else if (userAgent.IndexOf("Android") > -1 && userAgent.IndexOf("AppleWebKit") > -1)
                {
                    browserType = "Mobile WebKit";
                }
                else if (userAgent.IndexOf("PlayBook") > -1 && userAgent.IndexOf("AppleWebKit") > -1)
                {
                    browserType = "Mobile WebKit";
                }
                else if (userAgent.IndexOf("BlackBerry") > -1 && userAgent.IndexOf("AppleWebKit") > -1)
                {
                    browserType = "Mobile WebKit";
                }
                else if (userAgent.IndexOf("iPhone") > -1 && userAgent.IndexOf("AppleWebKit") > -1)
                {
                    browserType = "Mobile WebKit";
                }
                else if (userAgent.IndexOf("iPad") > -1 && userAgent.IndexOf("AppleWebKit") > -1)
                {
                    browserType = "Mobile WebKit";
                }
                else if (userAgent.IndexOf("webOS") > -1 && userAgent.IndexOf("AppleWebKit") > -1)
                {
                    browserType = "Mobile WebKit";
                }
                else if (userAgent.IndexOf("SymbianOS") > -1 && userAgent.IndexOf("AppleWebKit") > -1)
                {
                    browserType = "Mobile WebKit";
                }
                else if (userAgent.IndexOf("Bada/") > -1 && userAgent.IndexOf("AppleWebKit") > -1)
                {
                    browserType = "Mobile WebKit";
                }
                else if (userAgent.IndexOf("Safari/") > -1)
                {
                    browserType = "Safari";
                }
                else if (userAgent.IndexOf("Netscape/") > -1)
                {
                    browserType = "Netscape";
                }
                else if (userAgent.IndexOf("Thunderbird/") > -1)
                {
                    browserType = "Thunderbird";
                }
                else if (userAgent.IndexOf("Konqueror/") > -1)
                {
                    browserType = "Konqueror";
                }
                else if (userAgent.IndexOf("SeaMonkey/") > -1)
                {
                    browserType = "SeaMonkey";
                }
                else if (userAgent.IndexOf("Microsoft Office") > -1)
                {
                    browserType = "Office";
                }
                else if (userAgent.IndexOf("Lotus-Notes/") > -1)
                {
                    browserType = "Lotus Notes";
                }
                else if (userAgent.IndexOf("Expeditor") > -1)
                {
                    browserType = "Expeditor";
                }
                else if (userAgent.IndexOf("BlackBerry") > -1)
                {
                    browserType = "BlackBerry";
                }
                else if (userAgent.IndexOf("Googlebot/") > -1)
                {
                    browserType = "Googlebot";
                }
                else if (userAgent.IndexOf("bingbot/") > -1)
                {
                    browserType = "Bingbot";
                }
                else if (userAgent.IndexOf("Slurp/") > -1)
                {
                    browserType = "YahooSlurp";
                }
                else if (userAgent.IndexOf("Openwave/") > -1)
                {
                    browserType = "Openwave";
                }
                else if (userAgent.IndexOf("Baiduspider") > -1)
                {
                    browserType = "Baiduspider";
                }
                else if (userAgent.IndexOf("Dalvik") > -1)
                {
                    browserType = "Dalvik";
                }
                else if (userAgent.IndexOf("winhttp", StringComparison.OrdinalIgnoreCase) > -1)
                {
                    browserType = "WinHttp";
                }
                else if (userAgent.IndexOf("CoreMedia") > -1)
                {
                    browserType = "CoreMedia";
                }
                else if (userAgent.IndexOf("AppleWebKit/") > -1)
                {
                    browserType = "WebKit";
                }
                else if (userAgent.IndexOf("Gecko/") > -1)
                {
                    browserType = "Gecko";
                }
                else if (userAgent.IndexOf("Trident/") > -1)
                {
                    browserType = "Trident";
                }
                else if (userAgent.IndexOf("NetFront/") > -1)
                {
                    browserType = "NetFront";
                }
                else if (userAgent.IndexOf("Darwin/") > -1)
                {
                    browserType = "Darwin";
                }
                else if (userAgent.IndexOf("CFNetwork/") > -1)
                {
                    browserType = "CFNetwork";
                }
                else if (userAgent.IndexOf("AOL") > -1)
                {
                    browserType = "AOL";
                }
                else if (userAgent.IndexOf("DesktopSync") > -1)
                {
                    browserType = "DesktopSync";
                }
                else if (userAgent.IndexOf("DesktopOnDemandSync") > -1)
                {
                    browserType = "DesktopOnDemandSync";
                }
                else if (userAgent.IndexOf("DriveMapper3", StringComparison.Ordinal) > -1)
                {
                    browserType = "DriveMapper3";
                }
                else if (userAgent.IndexOf("sfwindows", StringComparison.OrdinalIgnoreCase) > -1)
                {
                    browserType = "SFWindows";
                }
                else if (userAgent.IndexOf("CFMac") > -1)
                {
                    browserType = "CFMac";
                }
                else if (userAgent.IndexOf("net client sdk", StringComparison.OrdinalIgnoreCase) > -1)
                {
                    browserType = "SFClientSDK.Net";
                }
                else
                {
                    browserType = UnknownBrowser; //Unknown
                }

                return browserType;
            }
            catch
            {
                return UnknownBrowser;
            }
        }

        [SuppressMessage("ReSharper", "RegexStringNotSpecifyingCulture")]
        private static string GetBrowserVersion(string userAgent, string browser)
        {
            if (string.IsNullOrWhiteSpace(userAgent))
            {
                return UnknownBrowserVersion;
            }

            try
            {
                // Desktop Web Browsers
                if (browser == "Chrome" || browser == "Firefox" || browser == "Opera" || browser == "Java" || browser == "Netscape" || browser == "Thunderbird" || browser == "Googlebot" || browser == "Opera Mini" ||
                    browser == "NetFront" || browser == "IEMobile" || browser == "DesktopSync" || browser == "DesktopOnDemandSync" || browser == "DriveMapper3" || browser == "SFWindows" || browser == "CFMac")
                {
                    // These names appear in the header as "Name/version", so the type name plus a
                    // slash is the prefix. In "... rv:121.0) Gecko/20100101 Firefox/121.0" the
                    // prefix "Firefox/" yields "121.0". "Opera Mini" builds "Opera Mini/" the same
                    // way.
                    return GetNextWord(userAgent, browser + "/");
                }
                if (browser == "Edge")
                {
                    // Headers that use "Edg/" instead of "Edge/" miss on the first prefix and
                    // trigger this second lookup.
                    string v = GetNextWord(userAgent, browser + "/");
                    if (v == UnknownBrowserVersion)
                    {
                        v = GetNextWord(userAgent, "Edg/");
                    }

                    return v;
                }
                if (browser == "IE")
                {
                    // IE puts a space, not a slash, before its number. In "MSIE 10.0;" the
                    // semicolon ends the token and "10.0" is returned.
                    return GetNextWord(userAgent, "MSIE ");
                }
                if (browser == ".NET")
                {
                    return GetNextWord(userAgent, "MS Web Services Client Protocol ");
                }
                if (browser == "Adobe AIR")
                {
                    return GetNextWord(userAgent, "AdobeAIR/");
                }
                if (browser == "BlackBerry")
                {
                    return GetNextWord(userAgent, "BlackBerry");
                }
                if (browser == "Bingbot")
                {
                    return GetNextWord(userAgent, "bingbot/");
                }
                if (browser == "YahooSlurp")
                {
                    return GetNextWord(userAgent, "Slurp/");
                }
                
                
                // Mobile Browsers
                if (userAgent.IndexOf("Silk/") > -1)
                {
                    // From here on, the tests look at the header text rather than the type name,
                    // so every type not handled above falls through to them. Any header with
                    // "Android" returns the release that follows, for example "13" from "Android
                    // 13;".
                    return GetNextWord(userAgent, "Silk/");
                }
                if (userAgent.IndexOf("Android") > -1)
                {
                    return GetNextWord(userAgent, "Android ");
                }
                if (userAgent.IndexOf("iPhone") > -1)
                {
                    // iPhone headers give the OS version with underscores: "CPU iPhone OS 17_1
                    // like Mac OS X" returns "17_1". iPad headers use the "CPU OS " prefix
                    // instead.
                    return GetNextWord(userAgent, "iPhone OS ");
                }
                if (userAgent.IndexOf("iPad") > -1)
                {
                    return GetNextWord(userAgent, "CPU OS ");
                }
                if (userAgent.IndexOf("PlayBook") > -1)
                {
                    return GetNextWord(userAgent, "RIM Tablet OS ");
                }
                if (userAgent.IndexOf("webOS") > -1)
                {
                    return GetNextWord(userAgent, "webOS/");
                }
                if (userAgent.IndexOf("SymbianOS") > -1)
                {
                    return GetNextWord(userAgent, "SymbianOS/");
                }
                if (browser == "Mobile WebKit" || browser == "Safari")
                {
                    // Mobile WebKit and Safari headers that passed none of the platform tests
                    // above report their "Version/" token, so "Version/17.1 Safari/605.1.15" gives
                    // "17.1".
                    return GetNextWord(userAgent, "Version/");
                }
                if (browser == "WebKit")
                {
                    return GetNextWord(userAgent, "AppleWebKit/");
                }
                if (browser == "Gecko")
                {
                    return GetNextWord(userAgent, "Gecko/");
                }
                if (browser == "Darwin")
                {
                    return GetNextWord(userAgent, "Darwin/");
                }
                
                // Types with no branch here, such as Office or Trident, get "unknown" even though
                // the type itself was recognized.
                return UnknownBrowserVersion;
            }
            catch
            {
                return UnknownBrowserVersion;
            }
        }

        /// <summary>
        /// Returns the text after the first occurrence of prefix, up to the next space, ')' or ';'.
        /// It returns "unknown" when the prefix is absent or the token is shorter than two
        /// characters.
        /// </summary>
        private static string GetNextWord(string userAgent, string prefix)
        {
#pragma warning disable IDE0039, RCS1146
            var start = userAgent.IndexOf(prefix);
            if (start == -1)
            {
                return UnknownBrowserVersion;
            }
            // add a space to ensure that the last word will match.
            userAgent += " ";
            // end is a token length, not a position. For "... Firefox/121.0", start +
            // prefix.Length points just past the slash, and the appended space is found five
            // characters later, so end is 5.
            var end = userAgent.IndexOfAny(new[] { ' ', ')', ';' }, start + prefix.Length) - (start + prefix.Length);

            // A terminator right after the prefix gives 0 and is reported as unknown; a
            // one-character token gives 1 and is also treated as unknown.
            if (end <= 1)
            {
                return UnknownBrowserVersion;
            }

            return userAgent.Substring(start + prefix.Length, end);
#pragma warning restore IDE0039, RCS1146
        }

        #endregion
    }

    /// <summary>
    /// Result holder; either field holds "unknown" when it could not be read.
    /// </summary>
    public class BrowserInfo
    {
        public string Browser { get; set; }
        public string Version { get; set; }
    }
}
