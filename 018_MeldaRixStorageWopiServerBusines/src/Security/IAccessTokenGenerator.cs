using MeldaRix.Api.Client.Models;
using MeldaRix.Storage.Wopi.Models.BaseInfo;
using System.Threading.Tasks;

namespace MeldaRix.Storage.Wopi.Server.BusinessLogic.Security
{
    /// <summary>
    /// Builds access tokens in three forms: full, partial (the default), and zone-aware from a
    /// parent container. Partial tokens are the smaller form, because full ones often exceed 1000
    /// characters.
    /// </summary>
    public interface IAccessTokenGenerator
    {
        /// <summary>
        /// Access token full length is generally more than 1000 characters, so it is advised to avoid it when 
        /// you do not need user based context. This is added for testing purposes
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="tokenPayload"> inner content/ payload of the encrypted token </param>
        /// <returns></returns>
        string GenerateFullToken<T>(T tokenPayload);

        /// <summary>
        /// Generates a new access token which has bare minimum details. This is for performance purposes and used by default.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="tokenPayload"> inner content/ payload of the encrypted token </param>
        /// <param name="prefix">to generate a new zone aware partial access token</param>
        /// <returns></returns>
        string GeneratePartialToken<T>(T tokenPayload, string prefix);

        /// <summary>
        /// Generates a new access token seamlessly with zone ownership handshake or fall back to regular access token if zone aware prefix is not available
        /// </summary>
        /// <param name="child"> child as MeldaRix item</param>
        /// <param name="baseContainerInfo">the current baseinfo as parent folder</param>
        /// <param name="logId"> logId for traceability </param>
        /// <returns> A new access token that is regenerated </returns>
        Task<string> GenerateZoneAwareTokenAsync(Item child, BaseContainerInfo baseContainerInfo, string logId);
    }
}
