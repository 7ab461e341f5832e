/*
 * Builds a validator whose crypter is keyed with the config's bot zone secret, passing the same
 * config on to the validator.
 */
namespace MeldaRix.Storage.Wopi.Server.BusinessLogic.Security;

using MeldaRix.Storage.Wopi.Server.BusinessLogic.Configuration;

public class AccessTokenValidatorFactory : IAccessTokenValidatorFactory
{
    public IAccessTokenValidator Create(IConfig config)
    {
        var crypter = new AccessTokenCrypter(config.BotZoneSecret);
        return new AccessTokenValidator(config, crypter);
    }
}
