/*
 * Builds the generic host as the cloud storage uploader component and adds the StorageCenter
 * configuration, which the task's StorageCenterOptions come from. It registers
 * CloudStorageUploaderTask as that component's service task, handles a settings-init command, and
 * gives V6Config the built service provider before the host runs.
 */
using Microsoft.Extensions.Hosting;
using MeldaRix.StorageCenter.Common.Configuration;
using MeldaRix.StorageCenter.Common.Infrastructure.ServiceTask;
using MeldaRix.Libraries;
using MeldaRix.Libraries.V6Compatibility;
using MeldaRix.StorageCenter.Common.Infrastructure;
using MeldaRix.StorageCenter.Common.Infrastructure.ConfigurationExtensions;

namespace MeldaRix.StorageCenter.CloudStorageUploaderService
{
    public class Program
    {
        public static void Main(string[] args)
        {
            var builder = Host.CreateApplicationBuilder(args);

            builder.ConfigureForProductComponent(Product.V6.CloudStorageUploaderService);

            builder.AddConfigurationForProductComponent(Product.V6.StorageCenter);

            builder.AddDevelopmentTools();

            builder.Services
                .AddServiceTaskImplementation<CloudStorageUploaderTask>()
                .ForComponent(Product.V6.CloudStorageUploaderService.CloudStorageUploaderTask);

            var app = builder.Build();

            app.HandleSettingsInitCommand();

            V6Config.SetServiceProvider(app.Services);

            app.Run();
        }
    }
}
