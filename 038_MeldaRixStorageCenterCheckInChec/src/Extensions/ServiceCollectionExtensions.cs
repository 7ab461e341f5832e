/*
 * Registers every service the check-in/check-out service needs with the dependency-injection
 * container. It returns the same collection so the call can be chained. Almost every registration
 * is a singleton, so one instance of each serves all requests for the life of the process. Only
 * the HTTP context wrapper is scoped to a single request.
 */
using MeldaRix.Libraries.Security.Cryptography;
using MeldaRix.Libraries.StorageCenter;
using MeldaRix.StorageCenter.CheckInCheckOutService.ApiHelpers;
using MeldaRix.StorageCenter.CheckInCheckOutService.BackgroundWorkers;
using MeldaRix.StorageCenter.CheckInCheckOutService.CicoCache;
using MeldaRix.StorageCenter.CheckInCheckOutService.Common;
using MeldaRix.StorageCenter.CheckInCheckOutService.PersistenceManager;
using MeldaRix.StorageCenter.CheckInCheckOutService.Services;
using MeldaRix.StorageCenter.CheckInCheckOutService.SystemWrapper;
using MeldaRix.StorageCenter.Web.Shared.Authentication;
using MeldaRix.StorageCenter.Web.Shared.HttpContextUtils;

namespace MeldaRix.StorageCenter.CheckInCheckOutService.Extensions
{
	public static class ServiceCollectionExtensions
	{
		public static IServiceCollection AddCheckInCheckOutService(this IServiceCollection services)
		{
			services.AddHttpClient();
			services.AddScoped<IHttpContextWrapper, HttpContextWrapper>();
			services.AddSingleton<IOnPremiseWrapper, OnPremiseWrapper>();
			services.AddSingleton<IEncryptionService, EncryptionService>();
			services.AddSingleton<IAuthService, AuthService>();
			services.AddSingleton<IADAuthentication, ADAuthentication>();
			services.AddSingleton<IEncryption, Encryption>();
			services.AddSingleton<IWinIdentityUtil, WinIdentityUtil>();
			services.AddSingleton<IDns, DnsService>();
			services.AddSingleton<IApiUtil, ApiUtil>();
			services.AddSingleton<ICicoList, CicoList>();
			services.AddSingleton<ILockInfoFileManager, LockInfoFileManager>();
			services.AddSingleton<IFileSystemWrapper, FileSystemWrapper>();
			services.AddSingleton<IRequestValidator, RequestValidator>();
			services.AddSingleton<ICicoManager, CicoManager>();
			services.AddSingleton<ILockedData, LockedData>();
			// The queued worker starts and stops with the host. The container doesn't depend on
			// registration order, so services registered after this line can still be injected
			// into it.
			services.AddHostedService<QueuedHostedService>();
            // A factory is used because the queue's constructor takes a capacity, here 100. The
            // lambda's parameter hides the outer name and is the service provider, not the
            // collection.
            services.AddSingleton<IBackgroundTaskQueue>(services => new BackgroundTaskQueue(100));
			services.AddSingleton<IFileProcessor, FileProcessor>();

			return services;
        }
	}
}
