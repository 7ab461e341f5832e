/*
 * Creates a new AccessTokenGenerator on each call, reading the secret from OnPremise.GetZoneSecret
 * each time and passing along the config, which the constructor requires to be non-null.
 */
using MeldaRix.Libraries.StorageCenter;
using MeldaRix.Storage.Wopi.Server.BusinessLogic.Configuration;
using System;

namespace MeldaRix.Storage.Wopi.Server.BusinessLogic.Security
{
    public class AccessTokenGeneratorFactory : IAccessTokenGeneratorFactory
    {
        private readonly IConfig _config;
        public AccessTokenGeneratorFactory(IConfig config)
        {
            _config = config ?? throw new ArgumentNullException(nameof(config));
        }

        public IAccessTokenGenerator Create()
        {
            var secret = OnPremise.GetZoneSecret();
            return new AccessTokenGenerator(_config, new AccessTokenCrypter(secret));
        }
    }
}
