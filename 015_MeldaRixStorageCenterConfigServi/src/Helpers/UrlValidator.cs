/*
 * Wraps DiscoveryUrlValidator, exposing each of its validation overloads and copying its result
 * into this namespace's own UrlValidationResult. Callers pick the overload by what they have: only
 * a URL; an address resolver with a proxy flag; or a resolver with a proxy object and, optionally,
 * a string of trusted discovery hosts. No checking happens here. Every method passes its arguments
 * through unchanged and copies the three result fields.
 */
using MeldaRix.Libraries.StorageCenter;

namespace MeldaRix.StorageCenter.ConfigService.BusinessLogic.Helpers
{
    public sealed class UrlValidationResult
    {
        public bool IsValid { get; set; }
        public string Reason { get; set; }
        /// <summary>
        /// The addresses the validator accepted, assigned as the same array reference it returned.
        /// </summary>
        public System.Net.IPAddress[] ValidatedAddresses { get; set; }
    }

    public static class UrlValidator
    {
        public static UrlValidationResult Validate(string url)
        {
            return ToResult(DiscoveryUrlValidator.Validate(url));
        }

        public static UrlValidationResult Validate(string url, System.Func<string, System.Net.IPAddress[]> addressResolver, bool proxyConfigured = false)
        {
            return ToResult(DiscoveryUrlValidator.Validate(url, addressResolver, proxyConfigured));
        }

        /// <summary>
        /// Forwards to the approval variant of the validator; any difference from Validate lies
        /// inside DiscoveryUrlValidator.
        /// </summary>
        public static UrlValidationResult ValidateForApproval(string url, System.Func<string, System.Net.IPAddress[]> addressResolver, System.Net.IWebProxy proxy, string trustedDiscoveryHosts)
        {
            return ToResult(DiscoveryUrlValidator.ValidateForApproval(url, addressResolver, proxy, trustedDiscoveryHosts));
        }

        public static UrlValidationResult Validate(string url, System.Func<string, System.Net.IPAddress[]> addressResolver, System.Net.IWebProxy proxy)
        {
            return ToResult(DiscoveryUrlValidator.Validate(url, addressResolver, proxy));
        }

        public static UrlValidationResult Validate(string url, System.Func<string, System.Net.IPAddress[]> addressResolver, System.Net.IWebProxy proxy, string trustedDiscoveryHosts)
        {
            return ToResult(DiscoveryUrlValidator.Validate(url, addressResolver, proxy, trustedDiscoveryHosts));
        }

        private static UrlValidationResult ToResult(DiscoveryUrlValidationResult result)
        {
            return new UrlValidationResult
            {
                IsValid = result.IsValid,
                Reason = result.Reason,
                ValidatedAddresses = result.ValidatedAddresses
            };
        }
    }
}
