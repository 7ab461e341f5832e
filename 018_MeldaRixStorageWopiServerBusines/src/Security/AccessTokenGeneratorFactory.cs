/*
 * Builds access token generators whose crypter is keyed with the on-premise zone secret, so each
 * Create call yields an independent generator and crypter.
 */
namespace MeldaRix.Storage.Wopi.Server.BusinessLogic.Security;

using MeldaRix.Libraries.StorageCenter;
using MeldaRix.Storage.Wopi.Server.BusinessLogic.Configuration;
using System;

public class AccessTokenGeneratorFactory : IAccessTokenGeneratorFactory
{
    private readonly IConfig _config;

    public AccessTokenGeneratorFactory(IConfig config)
    {
        _config = config ?? throw new ArgumentNullException(nameof(config));
    }

    public IAccessTokenGenerator Create()
    {
        // The secret is read on every Create call, not once in the constructor.
        string secret = OnPremise.GetZoneSecret();
        return new AccessTokenGenerator(_config, new AccessTokenCrypter(secret));
    }
}
