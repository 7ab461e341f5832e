/*
 * Static entry point for token checks. Each call builds a validator from the given config through
 * a shared factory and returns that validator's verdict, with the decrypted payload in the out
 * parameter.
 */
using log4net;
using MeldaRix.Storage.Wopi.Server.BusinessLogic.Configuration;

namespace MeldaRix.Storage.Wopi.Server.BusinessLogic.Operations
{
    public class ValidateAccessToken
    {
        private static ILog _log = LogManager.GetLogger(typeof(ValidateAccessToken));

        private static readonly Security.IAccessTokenValidatorFactory _tokenValidatorFactory = new Security.AccessTokenValidatorFactory();

        public static bool IsValidAccessToken(IConfig config, string id, string accessToken, out string decryptedData)
        {
            // The validator takes the token first and the id second, the reverse of this method's
            // own parameter order.
            return _tokenValidatorFactory.Create(config).IsAccessTokenValid(accessToken, id, out decryptedData);
        }
    }
}
