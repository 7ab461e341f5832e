/*
 * A one-member contract that returns a sequence of ConfigServiceCapability values.
 */
using System.Collections.Generic;
using MeldaRix.Libraries.Enums;

namespace MeldaRix.StorageCenter.Web.Configuration.Services.Capabilities
{
    public interface ICapabilityService
    {
        public IEnumerable<ConfigServiceCapability> GetCapabilities();
    }
}
