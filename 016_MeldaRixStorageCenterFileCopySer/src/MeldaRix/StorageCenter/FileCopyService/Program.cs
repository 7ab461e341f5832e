/*
 * Starts the file copy service as a generic host: the builder is set up for the FileCopyService
 * component with StorageCenter configuration and development tools, FileCopyTask is registered as
 * its service task, and FileSaver and FileService are registered as transient dependencies. After
 * the host is built, it handles the settings init command, passes the built service provider to
 * V6Config, and runs until shutdown.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using MeldaRix.StorageCenter.FileCopyService.RestApiV1Client.API;
using MeldaRix.StorageCenter.Common;
using MeldaRix.StorageCenter.Common.Configuration;
using MeldaRix.StorageCenter.Common.Infrastructure;
using MeldaRix.StorageCenter.Common.Infrastructure.ConfigurationExtensions;

namespace MeldaRix.StorageCenter.FileCopyService;

public class Program
{
    public static void Main(string[] args)
    {
        var builder = Host.CreateApplicationBuilder(args);

        // Required for StorageCenter configuration
        builder.ConfigureForProductComponent(Product.V6.FileCopyService);
        builder.AddConfigurationForProductComponent(Product.V6.StorageCenter);

        // Required for Development configuration
        builder.AddDevelopmentTools();

        // Add the file copy service task
        builder.Services
            .AddServiceTaskImplementation<FileCopyTask>().ForComponent(Product.V6.FileCopyService.FileCopyTask);

        // Register injected dependencies
        builder.Services.AddTransient<MeldaRix.StorageCenter.FileCopyService.RestApiV1Client.API.FileSaver>();
        builder.Services.AddTransient<MeldaRix.StorageCenter.FileCopyService.RestApiV1Client.API.FileService>();

        var host = builder.Build();

        host.HandleSettingsInitCommand();

        MeldaRix.Libraries.V6Compatibility.V6Config.SetServiceProvider(host.Services);

        host.Run();
    }
}
