/*
 * Extension methods that register the connector's authentication schemes and its services with the
 * dependency injection container. Lifetimes differ by design: scoped services are created once per
 * request, while singletons are shared across all requests for the life of the application.
 */
using AutoMapper;
using Microsoft.Extensions.DependencyInjection;
using MeldaRix.Libraries.Filters;
using MeldaRix.Libraries.Security.Cryptography;
using MeldaRix.StorageCenter.Connector.Web.Shared.EventAnalytics;
using MeldaRix.StorageCenter.Connector.Web.Shared.Util;
using MeldaRix.StorageCenter.Connector.Web.Shared.WebUtils;
using MeldaRix.StorageCenter.NetworkShareConnector.Authentication;
using MeldaRix.StorageCenter.NetworkShareConnector.Background;
using MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Util;
using MeldaRix.StorageCenter.NetworkShareConnector.Mappers;
using MeldaRix.StorageCenter.NetworkShareConnector.Services;
using MeldaRix.StorageCenter.NetworkShareConnector.Util;
using MeldaRix.StorageCenter.Web.Shared.Authentication;
using MeldaRix.StorageCenter.Web.Shared.HttpContextUtils;

namespace MeldaRix.StorageCenter.NetworkShareConnector.Extensions
{
    public static class ServiceCollectionExtensions
    {
        public static IServiceCollection AddCifsAuthentication(this IServiceCollection services)
        {
            // Both schemes use the same handler and options type and differ only in configuration.
            // The scheme name "ZoneHash" must match the string passed to CifsAuthorize on
            // controllers.
            services
                .AddAuthentication()
                .AddScheme<CifsAuthSchemeOptions, CifsAuthHandler>("Cookie", opt => opt.ConfigureCookieAuth())
                .AddScheme<CifsAuthSchemeOptions, CifsAuthHandler>("ZoneHash", opt => opt.ConfigureZoneHash());

            return services;
        }

        public static IServiceCollection AddCifsConnector(this IServiceCollection services)
        {
            // AutoMapper is registered with the assembly containing CifsModelMapper as its scan
            // target.
            services.AddAutoMapper(typeof(CifsModelMapper));
            services.AddScoped<IHttpContextWrapper, HttpContextWrapper>();
            // Singletons such as this one are shared by concurrent requests, so they must not hold
            // per-request state. Request-bound helpers like the HttpContext wrapper are scoped
            // instead.
            services.AddSingleton<IAuthService, AuthService>();           
            services.AddSingleton<IUploadUtils, UploadUtils>();
            services.AddSingleton<IEncryptionService, EncryptionService>();
            services.AddSingleton<IInputParameterValidator, InputParameterValidator>();
            services.AddSingleton<IMeldaRixClientFactory, MeldaRixClientFactory>();
            services.AddSingleton<IConnectorEventHandler, ConnectorEventHandler>();
            services.AddScoped<IFileLockEnumeration, FileLockEnumeration>();
            services.AddSingleton<IAuth, Auth>();
            services.AddScoped<IStandardUploadHandler, StandardUploadHandler>();
            services.AddScoped<IStreamedUploadHandler, StreamedUploadHandler>();
            services.AddScoped<IThreadedUploadService, ThreadedUploadService>();
            // The hosted service starts and stops with the application host.
            services.AddHostedService<QueuedHostedService>();
            // Registered through a factory, so one queue instance is created lazily and every
            // consumer that resolves IBackgroundTaskQueue gets that same instance.
            services.AddSingleton<IBackgroundTaskQueue>(ctx =>
            {                
                return new BackgroundTaskQueue(100);
            });
            return services;
        }
    }
}
