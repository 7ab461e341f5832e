/*
 * Registers the configuration site's services in the DI container through an IServiceCollection
 * extension. Most services are scoped, so each HTTP request gets its own instance. Encryption,
 * ConfigService utility, registry and authentication-context services are singletons shared by all
 * requests. The writer container is transient, so each resolve creates a new one. A singleton
 * resolved from the root provider cannot take scoped services as dependencies, so changing a
 * lifetime here can break resolution at runtime.
 */
using Microsoft.Extensions.DependencyInjection;
using MeldaRix.Libraries.RegistryUtils;
using MeldaRix.Libraries.Security;
using MeldaRix.Libraries.StorageCenter;
using MeldaRix.Libraries.StorageCenter.V3APIUtils;
using MeldaRix.Libraries.Viewers.Wopi;
using MeldaRix.StorageCenter.ConfigService.BusinessLogic;
using MeldaRix.StorageCenter.ConfigService.BusinessLogic.Helpers;
using MeldaRix.StorageCenter.ConfigService.BusinessLogic.Services;
using MeldaRix.StorageCenter.Web.Configuration.Services;
using MeldaRix.StorageCenter.Web.Configuration.Services.Capabilities;

namespace MeldaRix.StorageCenter.Web.Configuration.Infrastructure
{
	public static class DependencyInjectionConfiguration
	{
		public static void AddDependencyInjectionConfiguration(this IServiceCollection services)
		{
			services.AddScoped<ProductOptionsReaderContainer>();
			// Unlike the reader container, which is shared within a request, each consumer
			// receives a fresh writer container.
			services.AddTransient<ProductOptionsWriterContainer>();
			services.AddSingleton<IPlatformEncryptionWrapper, PlatformEncryptionWrapper>();
			services.AddScoped<IWopiHelper, WopiHelper>();
			services.AddScoped<IConfigurationService, ConfigurationService>();
			services.AddSingleton<IConfigServiceUtility, ConfigServiceUtility>();
			services.AddSingleton<IRegistryUtil, RegistryUtil>();
			services.AddScoped<IProxyServiceHelpers, ProxyServiceHelpers>();
			services.AddScoped<IMeldaRixAuthService, MeldaRixAuthService>();
			services.AddScoped<IPreFlightCheckService, PreFlightCheckService>();
			services.AddScoped<IStorageMonitoringService, StorageMonitoringService>();
			services.AddScoped<ILoginService, LoginService>();
			services.AddScoped<IAccountsService, AccountsService>();
			services.AddScoped<IStorageConfigService, StorageConfigService>();
			services.AddScoped<IUpdatePassphraseService, UpdatePassphraseService>();
			services.AddScoped<ICapabilityService, CapabilityService>();
			// The authentication filter resolves this per request; as a singleton, one instance
			// serves all requests.
			services.AddSingleton<IConfigServiceAuthenticationContext, ConfigServiceAuthenticationContext>();
			services.AddScoped<IOnPremiseWrapper, OnPremiseWrapper>();
			services.AddScoped<IApiHelper, ApiHelper>();
			services.AddScoped<IStorageCenterService, StorageCenterService>();
			services.AddScoped<IAdminService, AdminService>();
			services.AddScoped<IStorageNetworkService, StorageNetworkService>();
		}
	}
}
