using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using MeldaRix.Libraries.V6Compatibility;
using MeldaRix.StorageCenter.Common.Configuration;
using MeldaRix.StorageCenter.Common.Infrastructure;
using MeldaRix.StorageCenter.Common.Infrastructure.ConfigurationExtensions;
using MeldaRix.StorageCenter.FileCopyService.RestApiV1Client.API;

namespace MeldaRix.StorageCenter.FileCopyService
{
    public class Program
    {
        public static void Main(string[] args)
        {
            var builder = Host.CreateApplicationBuilder(args);

            // Configuration and Logging            
            builder.ConfigureForProductComponent(Product.V6.FileCopyService);
            builder.AddConfigurationForProductComponent(Product.V6.StorageCenter);

#if DEBUG
            builder.AddDevelopmentTools();
#endif

            // Task registration
            builder.Services.AddServiceTaskImplementation<FileCopyTask>()
                .ForComponent(Product.V6.FileCopyService.FileCopyTask);
            builder.Services.AddTransient<FileSaver>();            
            builder.Services.AddTransient<FileService>();

            // Host setup
            var host = builder.Build();
            V6Config.SetServiceProvider(host.Services);
            host.Run();
        }

    }
}
