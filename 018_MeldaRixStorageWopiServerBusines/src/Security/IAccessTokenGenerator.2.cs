using System.Threading.Tasks;
using MeldaRix.Api.Client.Models;
using MeldaRix.Storage.Wopi.Models.BaseInfo;

namespace MeldaRix.Storage.Wopi.Server.BusinessLogic.Security
{
    /// <summary>
    /// Encryption of access token and generation of partial tokens dependent on input values.
    /// </summary>
    public interface IAccessTokenGenerator
    {
        /// <summary>
        /// returns full access token
        /// </summary>
        /// <param name="tokenPayload">payload to hash</param>
        /// <returns>full access token</returns>
        string GenerateFullToken<T>(T tokenPayload);

        /// <summary>
        /// Create partial token that will describe <paramref name="tokenPayload"/>
        /// </summary>
        /// <param name="tokenPayload">payload to hash</param>
        /// <param name="prefix">unique prefix</param>
        /// <returns>partial encrypted access token</returns>
        string GeneratePartialToken<T>(T tokenPayload, string prefix);

        /// <summary>
        /// Generates a zone aware token
        /// </summary>
        /// <param name="child">child</param>
        /// <param name="baseContainerInfo">baseContainerInfo</param>
        /// <param name="logId">logId id</param>
        /// <returns>zone aware token</returns>
        Task<string> GenerateZoneAwareTokenAsync(Item child, BaseContainerInfo baseContainerInfo, string logId);
    }
}
