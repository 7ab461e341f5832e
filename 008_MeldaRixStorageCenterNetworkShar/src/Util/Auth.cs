/*
 * Finds the remote service user id for the Windows account the request runs as. The account name
 * is read while impersonating, and its email is looked up from the directory context. That email
 * is then used to fetch the user through the client factory. A missing email becomes a 400
 * ODataException.
 */
using MeldaRix.Api.Client;
using MeldaRix.Api.Client.Entities;
using MeldaRix.Api.Client.Models;
using MeldaRix.Api.Models;
using MeldaRix.StorageCenter.Common.Configuration;
using MeldaRix.StorageCenter.Connector.Web.Shared.Util;
using MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Resources;
using MeldaRix.StorageCenter.Web.Shared.Authentication;
using System.Net;
using System.Security.Principal;

namespace MeldaRix.StorageCenter.NetworkShareConnector.Util;

public class Auth : IAuth
{
    private readonly IAuthService _authService;
    private readonly IMeldaRixClientFactory _meldaRixClientFactory;
    private readonly ILogger<Auth> _logger;

    public Auth(IAuthService authService,
                IMeldaRixClientFactory meldaRixClientFactory,
                ILogger<Auth> logger)
    {
        _authService = authService ?? throw new ArgumentNullException(nameof(authService));
        _meldaRixClientFactory = meldaRixClientFactory ?? throw new ArgumentNullException(nameof(meldaRixClientFactory));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public async Task<string> GetMeldaRixUserIdForCurrentADUser()
    {
        string email = string.Empty;
        string username = null!;
        // The username is set inside the callback and read only after RunImpersonated returns.
        _authService.RunImpersonated(() =>
        {
            username = WindowsIdentity.GetCurrent().Name;
            _logger.LogDebug("GetMeldaRixUserIdForCurrentADUser: Username acquired - " + username);
        });

        // GetEmailIdFromADContext reports failure through its return value, and that failure is
        // turned into a BadRequest error.
        if (!MeldaRix.Libraries.StorageCenter.OnPremise.GetEmailIdFromADContext(out email, username!, false))
            throw new ODataException(HttpStatusCode.BadRequest, AppResources.ErrMissingEmail, null!);

        // The user is looked up by email alone, with no id supplied, and only the user's Id is
        // returned.
        MeldaRix.Api.Client.Models.User user = await _meldaRixClientFactory.CreateSFClient().Users.Get(null!, email).ExecuteAsync();
        return user.Id;
    }
}
