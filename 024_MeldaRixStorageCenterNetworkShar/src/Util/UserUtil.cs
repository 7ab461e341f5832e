/*
 * Returns the name of the current Windows identity as read inside IAuthService.RunImpersonated, so
 * it reports whichever account is in effect during that call. The parameterless constructor
 * supplies a default AuthService, and a null service is rejected.
 */
using MeldaRix.StorageCenter.Web.Shared.Authentication;
using System.Security.Principal;

namespace MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Util;

public class UserUtil : IUserUtil
{
    private readonly IAuthService _authService;

    // This constructor is required for test mocking, do not remove.
    public UserUtil() 
        : this(new AuthService()){}

    public UserUtil(IAuthService authService)
    {
        _authService = authService ?? throw new ArgumentNullException(nameof(authService));
    }

    public string GetCurrentUserName()
    {
        return _authService.RunImpersonated(() => WindowsIdentity.GetCurrent().Name);
    }
}
