using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using MeldaRix.Libraries.StorageCenter;
using MeldaRix.Libraries.V6Compatibility;
using MeldaRix.StorageCenter.Common.Configuration;
using MeldaRix.StorageCenter.Web.Shared.HttpContextUtils;
using System;
using System.Linq;
using System.Security.Claims;
using System.Text.Encodings.Web;
using System.Threading.Tasks;

namespace MeldaRix.StorageCenter.Web.StorageCenter.Authentication
{
    /// <summary>
    /// One handler type serves every storage center scheme, chosen by Options.Scheme. A request
    /// that passes gets an identity without user claims: the signed request is the credential.
    /// A failure is challenged with 401 and an empty body.
    /// </summary>
    public class SCAuthHandler : AuthenticationHandler<SCAuthSchemeOptions>
    {
        private readonly IHttpContextWrapper _httpContext;

        public SCAuthHandler(IHttpContextWrapper httpContext, IOptionsMonitor<SCAuthSchemeOptions> options, ILoggerFactory logger, UrlEncoder encoder) : base(options, logger, encoder)
        {
            _httpContext = httpContext ?? throw new ArgumentNullException(nameof(httpContext));
        }

        protected override Task<AuthenticateResult> HandleAuthenticateAsync()
        {
            bool isAuthenticated;
            switch (Options.Scheme)
            {
                case "ZoneHash":
                    isAuthenticated = AuthenticateViaZoneHash();
                    break;
                case "Maintenance":
                    // Maintenance calls come from the storage center machine itself.
                    isAuthenticated = _httpContext.Request.IsLocal;
                    break;
                case "NetScaler":
                    isAuthenticated = AuthenticateViaNetScaler();
                    break;
                case "RetrieveSC2SC":
                    isAuthenticated = AuthenticateViaRetrieveSC2SC();
                    break;
                default:
                    Logger.LogError("Unsupported storage center authentication scheme {Scheme}.", Options.Scheme);
                    isAuthenticated = false;
                    break;
            }

            if (!isAuthenticated)
            {
                return Task.FromResult(AuthenticateResult.Fail(Options.Scheme + " auth failed"));
            }

            var principal = new ClaimsPrincipal(new ClaimsIdentity(Array.Empty<Claim>(), Options.Scheme));
            return Task.FromResult(AuthenticateResult.Success(new AuthenticationTicket(principal, Options.Scheme)));
        }

        protected override Task HandleChallengeAsync(AuthenticationProperties properties)
        {
            Context.Response.StatusCode = StatusCodes.Status401Unauthorized;
            return Task.CompletedTask;
        }

        /// <summary>
        /// The request is signed over its path and query up to the first "&amp;h=", with the
        /// zone secret (OnPremise.Sign on the sender's side, OnPremise.ValidateRequest here).
        /// </summary>
        private bool AuthenticateViaZoneHash()
        {
            string pathAndQuery = Context.Request.GetEncodedPathAndQuery();
            string hash = Context.Request.Query["h"].FirstOrDefault();
            int hashIndex = pathAndQuery.IndexOf("&h=", StringComparison.Ordinal);
            // Parameters after the signature are not signed, so they are refused.
            if (hashIndex <= 0 || string.IsNullOrEmpty(hash) || pathAndQuery.IndexOf('&', hashIndex + 3) >= 0)
            {
                Logger.LogError("ZoneHash - Query does not contain hash");
                return false;
            }

            try
            {
                if (OnPremise.ValidateRequest(pathAndQuery, hash, Convert.FromBase64String(OnPremise.GetZoneSecret())))
                {
                    return true;
                }
            }
            catch (Exception ex) when (ex is FormatException or ArgumentNullException)
            {
                Logger.LogError(ex, "ZoneHash - Zone secret unavailable");
                return false;
            }

            Logger.LogError("ZoneHash - Unauthorized request. Hash doesn't match.");
            return false;
        }

        /// <summary>
        /// Checked only while NSValidateRequests is set, as OnPremise.IsURLValid does for
        /// ValidateRequests.
        /// </summary>
        private bool AuthenticateViaNetScaler()
        {
            if (!V6Config.Get<StorageCenterOptions>().NSValidateRequests)
            {
                return true;
            }

            var result = NetScalerRequestValidator.Validate(Context.Request.Query, () => Convert.FromBase64String(OnPremise.GetZoneSecret()));
            if (!result.IsValid)
            {
                Logger.LogError("NetScaler - Request refused: {Status}", result.Status);
            }
            return result.IsValid;
        }

        /// <summary>
        /// "a" is the parameter hash the requesting storage center makes of "Retrieve", the base
        /// path "p" and the file path "f" with the zone secret.
        /// </summary>
        private bool AuthenticateViaRetrieveSC2SC()
        {
            var query = Context.Request.Query;
            string actionHash = query["a"].FirstOrDefault();
            string basePath = query["p"].FirstOrDefault();
            string filePath = query["f"].FirstOrDefault();
            string secret = BusinessLogic.Configuration.SharedSecret();
            if (actionHash is null || basePath is null || filePath is null || string.IsNullOrEmpty(secret))
            {
                return false;
            }

            return global::StorageCenter.Libraries.Encryption.Wrapper.CreateParameterHash().Verify(actionHash, secret, "Retrieve", basePath, filePath);
        }
    }
}
