/*
 * Hosts the data loss prevention worker on the .NET generic host. The builder is set up for this
 * product component and also loads the storage center configuration. The file scan task is
 * registered for its component, and IcapDlpProvider is registered as scoped. After the build, the
 * service provider goes to V6Config and the settings init command is handled; then the host runs
 * until shutdown.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using MeldaRix.Libraries.V6Compatibility;
using MeldaRix.StorageCenter.Common.Infrastructure.ConfigurationExtensions;
using MeldaRix.StorageCenter.Common.Infrastructure.Configuration;
using MeldaRix.StorageCenter.Common.Configuration;
using static MeldaRix.StorageCenter.Common.Infrastructure.Product;

namespace MeldaRix.StorageCenter.DataLossPreventionService
{
    public class Program
    {
        public static async Task Main(string[] args)
        {
            var builder = Host.CreateApplicationBuilder(args);

            builder.ConfigureForProductComponent(V6.DataLossPreventionService);

            builder.AddConfigurationForProductComponent(V6.StorageCenter);
            builder.AddDevelopmentTools();

            builder.Services.AddServiceTaskImplementation<DataLossPreventionFileScanTask>().ForComponent(V6.DataLossPreventionService.FileScanTask);

            // Scoped lifetime suits the provider's dependency on IOptionsSnapshot, which is itself
            // a scoped service.
            builder.Services.AddScoped<IcapDlpProvider>();

            var app = builder.Build();

            V6Config.SetServiceProvider(app.Services);

            // `init` writes the default settings files and exits, as in the other workers.
            app.HandleSettingsInitCommand();

            await app.RunAsync();
        }
    }
}
