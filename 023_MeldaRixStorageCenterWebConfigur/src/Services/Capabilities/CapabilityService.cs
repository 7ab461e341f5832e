/*
 * Reports the configuration service's capabilities as a fixed base list, adding SignedMutations
 * only when signed mutations are enabled and a replay directory is set. Options are read from the
 * monitor's current value on each call, so setting changes apply without a restart.
 */
using System.Collections.Generic;
using System.Linq;
using Microsoft.Extensions.Options;
using MeldaRix.Libraries.Enums;
using MeldaRix.StorageCenter.Common.Configuration;

namespace MeldaRix.StorageCenter.Web.Configuration.Services.Capabilities
{
	public class CapabilityService : ICapabilityService
	{
		private readonly IOptionsMonitor<ConfigurationServiceOptions> _options;

		public static readonly IEnumerable<ConfigServiceCapability> Capabilities = new List<ConfigServiceCapability>
		{
			ConfigServiceCapability.EdgeServer
		};

		public CapabilityService(IOptionsMonitor<ConfigurationServiceOptions> options) 
		{
			_options = options;
		}

		public IEnumerable<ConfigServiceCapability> GetCapabilities()
		{
			var options = _options.CurrentValue;

			if (options.EnableSignedMutations && !string.IsNullOrWhiteSpace(options.SignedMutationReplayDirectory))
			{
				// Append yields a new sequence, so the shared static list itself is never
				// modified.
				return Capabilities.Append(ConfigServiceCapability.SignedMutations);
			}

			return Capabilities;
		}
	}
}
