/*
 * Builds a validator on each call with a crypter keyed by config.BotZoneSecret, not by the
 * OnPremise zone secret that AccessTokenGeneratorFactory uses.
 */
using MeldaRix.Storage.Wopi.Models.Auth;
using MeldaRix.Storage.Wopi.Server.BusinessLogic.Configuration;

namespace MeldaRix.Storage.Wopi.Server.BusinessLogic.Security
{
    public class AccessTokenValidatorFactory : IAccessTokenValidatorFactory
    {
        public IAccessTokenValidator Create(IConfig config)
        {
            var crypter = new AccessTokenCrypter(config.BotZoneSecret);
            return new AccessTokenValidator(config, crypter);
        }

    }
}
