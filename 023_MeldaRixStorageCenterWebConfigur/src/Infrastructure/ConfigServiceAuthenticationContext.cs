/*
 * Provides the filter's pass phrase from the registry via OnPremise and asks UpdateConfigUtils
 * whether this is the primary config server, on every call.
 */
using MeldaRix.Libraries.StorageCenter;
using MeldaRix.StorageCenter.Web.Configuration.Utils;

namespace MeldaRix.StorageCenter.Web.Configuration.Infrastructure
{
public sealed class ConfigServiceAuthenticationContext : IConfigServiceAuthenticationContext
	{
		public string GetPassPhrase()
		{
			return OnPremise.GetPassPhraseFromRegistry();
		}

		public bool IsPrimary()
		{
			return UpdateConfigUtils.IsPrimaryConfigServer();
		}
	}
}
