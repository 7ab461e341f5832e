/*
 * Registers the network share connector's business services with the dependency injection
 * container and returns the same collection so calls can be chained. AutoMapper profiles are added
 * by scanning the assembly of SFClientModelMapper. A named HttpClient is configured for the lock
 * service client. Most services are singletons, while the upload, streaming upload, item and
 * serializer services are scoped.
 */
using System.Net.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using MeldaRix.Libraries.Security.Cryptography;
using MeldaRix.Libraries.StorageCenter;
using MeldaRix.StorageCenter.Common.Configuration;
using MeldaRix.StorageCenter.CheckInCheckOutService.Models;
using MeldaRix.StorageCenter.Common.Infrastructure.Configuration.WritableOptions;
using MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Cico;
using MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Items;
using MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Mappers;
using MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Uploaders;
using MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Util;

namespace MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Extensions
{
    public static class ServiceCollectionExtensions
    {
        public static IServiceCollection AddCifsConnectorBusinessLogic(this IServiceCollection services)
        {
#pragma warning disable CS0618
            services.AddAutoMapper(typeof(SFClientModelMapper));
#pragma warning restore CS0618
            
            // "CicoHttpClient" must match the name CicoApiClient passes to CreateClient. The
            // primary handler sends the default credentials of the account the process runs under
            // with each request.
            services.AddHttpClient($"CicoHttpClient")
                    .ConfigurePrimaryHttpMessageHandler(() => new HttpClientHandler { UseDefaultCredentials = true });;
            
            services.AddSingleton<IOnPremiseWrapper, MeldaRix.Libraries.StorageCenter.OnPremiseWrapper>();
            services.AddSingleton<ICapabilitiesService, CapabilitiesService>();
            services.AddSingleton<IFileUtility, FileUtilityWrapper>();
            services.AddSingleton<IShareUtility, ShareUtility>();
            services.AddSingleton<INSOnPremise, NSOnPremiseWrapper>();
            services.AddSingleton<IUserUtil, UserUtil>();
            services.AddSingleton<IFileLockEnumeration, FileLockEnumeration>();
            services.AddSingleton<IUploaderFactory, UploaderFactory>();
            
            // These get one instance per scope, unlike the singletons above and below, which live
            // for the whole application.
            services.AddScoped<IUploadService, UploadService>();
            services.AddScoped<IStreamingUploadService, StreamingUploadService>();
            services.AddScoped<IItemService, ItemService>();

            // As a singleton, CicoApiClient is shared by all callers. It rereads the endpoint and
            // takes a fresh HttpClient from the factory on every call rather than holding them.
            services.AddSingleton<ICicoApiClient, CicoApiClient>();
            services.AddSingleton<ICicoUtility, CicoUtility>();
            services.AddSingleton<ICicoService, CicoService>();
            services.AddSingleton<ICicoEventHandler, CicoEventHandler>();
            
            services.AddScoped<INetworkShareSerializer, NetworkShareSerializer>();
            
            return services;
        }
    }
}
