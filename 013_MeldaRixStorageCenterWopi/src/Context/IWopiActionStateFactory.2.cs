using Microsoft.AspNetCore.Mvc.Filters;

namespace MeldaRix.StorageCenter.Wopi.Context
{
    /// <summary>
    /// Creates a WopiActionState instance for an incoming action, populating all relevant properties from
    /// known request or action paramters
    /// </summary>
    public interface IWopiActionStateFactory
    {
        /// <summary>
        /// Creates and initializes a WopiActionState instance based on an incoming
        /// WOPI action
        /// </summary>
        /// <param name="actionContext">The MVC action context for the incoming HTTP request</param>
        /// <returns>A populated WopiActionState instance</returns>
        WopiActionState GetState(ActionExecutingContext actionContext);

        /// <summary>
        /// Reads the correlation id from the decrypted token data, or returns null if it is absent.
        /// </summary>
        string RetrieveMeldaRixCorrelationId(string decryptedData);
    }
}
