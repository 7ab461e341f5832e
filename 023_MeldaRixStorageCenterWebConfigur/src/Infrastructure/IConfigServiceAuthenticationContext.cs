namespace MeldaRix.StorageCenter.Web.Configuration.Infrastructure
{
    /// <summary>
    /// Interface Defintion for IConfiguration Service Authentication Context
    /// </summary>
    public interface IConfigServiceAuthenticationContext
    {
        /// <summary>
        /// Get PassPhrase
        /// </summary>
        /// <returns>PassPhrase</returns>
        string GetPassPhrase();
        /// <summary>
        /// Is Primary Zone
        /// </summary>
        /// <returns>bool</returns>
        bool IsPrimary();
    }
}
