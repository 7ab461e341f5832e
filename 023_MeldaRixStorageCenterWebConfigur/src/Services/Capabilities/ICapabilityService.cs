using System.Collections.Generic;
using Libraries = MeldaRix.Libraries;

namespace MeldaRix.StorageCenter.Web.Configuration.Services.Capabilities
{
    public interface ICapabilityService
    {
        /// <summary>
        /// The enum comes through the Libraries alias, meaning the MeldaRix.Libraries namespace.
        /// </summary>
        IEnumerable<Libraries.Enums.ConfigServiceCapability> GetCapabilities();
    }
}
