namespace MeldaRix.Storage.Wopi.Server.BusinessLogic.Security
{
    using MeldaRix.Storage.Wopi.Server.BusinessLogic.Configuration;

    /// <summary>
    /// Represents an interface for an acccess token generatot factory.
    /// </summary>
    public interface IAccessTokenGeneratorFactory
    {
        /// <summary>
        /// Creates an acccess token generator.
        /// </summary>
        /// <returns>access token generator</returns>
        IAccessTokenGenerator Create();

    }

}
