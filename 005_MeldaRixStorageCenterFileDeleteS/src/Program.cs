/*
 * Builds and runs a .NET generic host for the file delete service. It loads configuration for this
 * component and for two others, then registers three service tasks and the helpers they resolve.
 * Once the host is built, it hands the host's service provider to V6Config and runs until
 * shutdown.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

using MeldaRix.StorageCenter.Common.Infrastructure;
using MeldaRix.StorageCenter.Common.Infrastructure.ConfigurationExtensions;
using MeldaRix.Libraries.StorageCenter;
using MeldaRix.StorageCenter.FileDeleteService.Services;
using MeldaRix.StorageCenter.FileDeleteService.Threads;
using MeldaRix.StorageCenter.FileDeleteService.Tasks;
using MeldaRix.Libraries.StorageCenter.FileOperations;
using MeldaRix.Libraries.StorageCenter.V3APIUtils;
using MeldaRix.Libraries.V6Compatibility;

namespace MeldaRix.StorageCenter.FileDeleteService;

public class Program
{
    public static void Main(string[] args)
    {
        var builder = Host.CreateApplicationBuilder(args);

        builder.ConfigureForProductComponent(Product.V6.FileDeleteService);
        // Adds the storage center's and cloud uploader's configuration on top of this service's
        // own settings.
        builder.AddConfigurationForProductComponent(Product.V6.StorageCenter);
        builder.AddConfigurationForProductComponent(Product.V6.CloudStorageUploaderService);
        builder.AddDevelopmentTools();

        // Only the producer task is given a period evaluator. The processor and cleanup tasks are
        // registered without one.
        builder.Services
            .AddServiceTaskImplementation<FileDeleteQueueProducerTask>()
            .ForComponent(Product.V6.FileDeleteService.FileDeleteQueueProducerTask)
            .WithPeriod<FileDeleteQueueProducerTaskPeriodEvaluator>();

        builder.Services
            .AddServiceTaskImplementation<FileDeleteQueueProcessorTask>()
            .ForComponent(Product.V6.FileDeleteService.FileDeleteQueueProcessorTask);

        builder.Services
            .AddServiceTaskImplementation<DiskSpaceThresholdCleanupTask>()
            .ForComponent(Product.V6.FileDeleteService.DiskSpaceThresholdCleanupTask);

        // Singletons are shared for the host's lifetime. Scoped services get one instance per DI
        // scope, and transients are created on every resolution.
        builder.Services.AddSingleton<IFileOperations, FileOperations>();

        builder.Services.AddSingleton<IItemService, ItemService>();
        builder.Services.AddSingleton<IMeldaRixAuthService, MeldaRixAuthService>();

        builder.Services.AddSingleton<IProxyServiceHelpers, ProxyServiceHelpers>();

        builder.Services.AddScoped<IDelayCalculator, DelayCalculator>();
        builder.Services.AddScoped<FileDeleteUtility>();

        builder.Services.AddTransient<IDeleteProcessor, DeleteProcessor>();
        builder.Services.AddTransient<IQueueOperations, QueueOperations>();

        builder.Services.AddTransient<UpdateQueueThread>();
        builder.Services.AddTransient<FileDeleteThread>();
        builder.Services.AddTransient<SpaceHealth>();

        var host = builder.Build();

        host.HandleSettingsInitCommand();

        // This call must follow Build, because host.Services exists only after that. It must also
        // precede Run, which blocks until shutdown.
        V6Config.SetServiceProvider(host.Services);

        host.Run();
    }
}
