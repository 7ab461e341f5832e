namespace MeldaRix.Storage.Wopi.Server.BusinessLogic.Operations
{
    using log4net;
    using MeldaRix.Storage.Wopi.Server.BusinessLogic.Configuration;
    using MeldaRix.Storage.Wopi.Server.BusinessLogic.Security;

    /// <summary>
    /// Validation for an access token created by Edit bootstrapper.
    /// </summary>
    public class ValidateAccessToken
    {
        /// <summary>
        /// _log the static logger
        /// </summary>
        private static ILog _log = LogManager.GetLogger(typeof(ValidateAccessToken));

        /// <summary>
        /// _tokenValidatorFactory the access token validator factory
        /// </summary>
        private static readonly IAccessTokenValidatorFactory _tokenValidatorFactory = new AccessTokenValidatorFactory();

        /// <summary>
        /// Checks if access token is valid
        /// </summary>
        /// <param name="config">config params</param>
        /// <param name="id">A MeldaRix item id (stream id or share id)</param>
        /// <param name="accessToken">Access token for app to perform authentication to MeldaRix APIs.</param>
        /// <param name="decryptedData">out param to get unencrypted data.</param>
        /// <returns>true if access token is valid</returns>
        public static bool IsValidAccessToken(IConfig config, string id, string accessToken, out string decryptedData)
        {
            // A new validator is built from the config on every call, so config changes take
            // effect without a restart. decryptedData is set by the validator whatever the result,
            // and is only meaningful when this returns true.
            return _tokenValidatorFactory.Create(config).IsAccessTokenValid(accessToken, id, out decryptedData);
        }
    }
}
