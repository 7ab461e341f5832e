/*
 * Contract for building a token validator from config; ValidateAccessToken uses it.
 */
using MeldaRix.Storage.Wopi.Server.BusinessLogic.Configuration;

namespace MeldaRix.Storage.Wopi.Server.BusinessLogic.Security
{
    public interface IAccessTokenValidatorFactory
    {
        IAccessTokenValidator Create(IConfig config);
    }
}
