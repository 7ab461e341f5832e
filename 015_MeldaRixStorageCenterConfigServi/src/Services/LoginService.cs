using MeldaRix.Libraries.Logging;
using MeldaRix.Libraries.StorageCenter;
using MeldaRix.Libraries.StorageCenter.V3APIUtils;
using System;
using Microsoft.Extensions.Logging;

namespace MeldaRix.StorageCenter.ConfigService.BusinessLogic.Services
{
    public class LoginService : ILoginService
    {
        private readonly IMeldaRixAuthService _meldaRixAuthService;
        private readonly IMeldaRixZoneAuthService _meldaRixZoneAuthService;
        private readonly IOnPremiseWrapper _onPremiseWrapper;
        private readonly ILogger<LoginService> _logger;

        public LoginService() : this(new MeldaRixAuthService(), new MeldaRixZoneAuthService(), new OnPremiseWrapper(), new SzcLogger<LoginService>())
        {            
        }

        public LoginService(IMeldaRixAuthService meldaRixAuthService, IMeldaRixZoneAuthService meldaRixZoneAuthService, IOnPremiseWrapper onPremiseWrapper, ILogger<LoginService> logger)
        {
            _meldaRixAuthService = meldaRixAuthService;
            _meldaRixZoneAuthService = meldaRixZoneAuthService;
            _onPremiseWrapper = onPremiseWrapper;
            _logger = logger;
        }

        public string GetMeldaRixUrl()
        {   
            // Check if STO is enrolled or not and decide on approach to return stored or configured SF Url
            var storageCenterId = _onPremiseWrapper.GetStorageCenterId();
            // A blank storage center id means the zone is not enrolled, and no URL is offered;
            // callers get null.
            if (!string.IsNullOrWhiteSpace(storageCenterId))
            {
                const bool getNewUrl = false;
                var sfUrl = _meldaRixAuthService.GetMeldaRixUrl(getNewUrl);
                if (string.IsNullOrEmpty(sfUrl))
                    return sfUrl;

                return (new Uri(sfUrl)).GetLeftPart(UriPartial.Authority);
            }

            return null;
        }
        
        public string Login(string sfAccountUrlInput, string emailInput, string passwordInput)
        {
            var email = emailInput?.Trim();
            var password = passwordInput;
            var sfUrl = string.Empty;

            // Check if STO is enrolled or not and decide on approach to retrieve SF Url
            var storageCenterId = _onPremiseWrapper.GetStorageCenterId();
            if (!string.IsNullOrWhiteSpace(storageCenterId))
            {
                const bool getNewUrl = false;
                // Recover the stored SF Url if available
                sfUrl = _meldaRixAuthService.GetMeldaRixUrl(getNewUrl);
            }

            // If SF Url is not stored, use the one passed in as input from Login UI
            if (string.IsNullOrEmpty(sfUrl))
            {
                // Surrounding whitespace and trailing slashes or backslashes are removed; null
                // input becomes empty so the host reduction is skipped.
                sfUrl = sfAccountUrlInput?.Trim()?.TrimEnd('/','\\') ?? string.Empty;
            }


            // Reduce the SF Url to its host
            if (!string.IsNullOrEmpty(sfUrl))
            {                
                sfUrl = new UriBuilder(sfUrl).Host;
            }

            // 1. If email input is not provided, send error response to Login Page
            if (string.IsNullOrEmpty(email))
            {
                string errorMsg = "Email is empty";
                _logger.LogError(errorMsg);
                return errorMsg;
            }

            // 2. Check if the SF account url can be set, otherwise send error response to Login Page
            if (!_meldaRixAuthService.TrySetSfAccountUrl(sfUrl))
            {
                var errorMsg = "Invalid MeldaRix account URL";
                _logger.LogError(errorMsg);
                return errorMsg;
            }


            // 3. Authenticate User and its access to SF Zone configuration
            if (!_onPremiseWrapper.GetAuthID(email, password) ||
                !_meldaRixZoneAuthService.IsAuthorizedToConfigure())
            {
                _logger.LogError($"Login.aspx.cs: GetAuthID or IsAuthorizedForConfigure failed for user {email}. Reason: {OnPremise.lastErrorMsg}");
                return OnPremise.lastErrorMsg;
            }

            _logger.LogDebug("Authentication and Authorization successful");
            // An empty string signals success; any other value is an error message for the login
            // page.
            return string.Empty;
        }
    }
}
