/*
 * Builds and runs a generic host for the management service. The host is configured for that
 * component and also gets configuration from three other product components. Four service tasks
 * are registered, each tied to its own component entry, plus Sha256UrlSigner as the IUrlSigner
 * singleton. After the build, it calls HandleSettingsInitCommand and hands the service provider to
 * V6Config, then runs the host.
 */
using MeldaRix.StorageCenter.Common.Configuration;
using MeldaRix.StorageCenter.Common.Infrastructure;
using MeldaRix.StorageCenter.Common.Infrastructure.ServiceTask;
using MeldaRix.StorageCenter.Common.Security;
using MeldaRix.StorageCenter.ManagementService.Tasks;
using MeldaRix.Libraries.StorageCenter;
using MeldaRix.Libraries.V6Compatibility;
using MeldaRix.StorageCenter.Common.Infrastructure.ConfigurationExtensions;

namespace MeldaRix.StorageCenter.ManagementService;

public class Program
{
  public static void Main(string[] args)
  {
    var builder = Host.CreateApplicationBuilder(args);

    builder.ConfigureForProductComponent(Product.V6.ManagementService);

    builder.AddConfigurationForProductComponent(Product.V6.StorageCenter);
    builder.AddConfigurationForProductComponent(Product.V6.ConfigService);
    builder.AddConfigurationForProductComponent(Product.V6.CloudStorageUploaderService);

    // development configuration
    builder.AddDevelopmentTools();

    // --- register tasks ---
    builder.Services.AddServiceTaskImplementation<FileRecoveryServiceTask>()
      .ForComponent(Product.V6.ManagementService.FileRecoveryTask);
    builder.Services.AddServiceTaskImplementation<MonitoringTask>()
      .ForComponent(Product.V6.ManagementService.MonitoringTask);
    builder.Services.AddServiceTaskImplementation<LogsArchiverTask>()
      .ForComponent(Product.V6.ManagementService.LogsArchiverTask);
    builder.Services.AddServiceTaskImplementation<SettingsSyncTask>()
      .ForComponent(Product.V6.ManagementService.SettingsSyncTask);
    // FileRecoveryServiceTask takes IUrlSigner in its constructor, so this registration is what it
    // gets when it is resolved.
    builder.Services.AddSingleton<IUrlSigner, Sha256UrlSigner>();

    var app = builder.Build();

    app.HandleSettingsInitCommand();

    // This must come after Build, because the service provider only exists then, and before Run,
    // so it is set before the host starts.
    V6Config.SetServiceProvider(app.Services);

    app.Run();
  }
}
