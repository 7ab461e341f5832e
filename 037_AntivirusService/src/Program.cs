/*
 * Hosts the antivirus service. It registers the file scan task with its period evaluator, the
 * external-app runner and both antivirus providers, then either runs as a long-lived host or
 * executes a single scan pass and exits.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using MeldaRix.StorageCenter.AntivirusService;
using MeldaRix.StorageCenter.AntivirusService.Providers;
using MeldaRix.StorageCenter.AntivirusService.Providers.Commandline;
using MeldaRix.StorageCenter.AntivirusService.Providers.ICAP;
using MeldaRix.StorageCenter.Common.Configuration;
using MeldaRix.StorageCenter.Common.Infrastructure;
using MeldaRix.StorageCenter.Common.Infrastructure.Configuration;
using MeldaRix.StorageCenter.Common.Infrastructure.ServiceTask;
using MeldaRix.StorageCenter.Common.Utilities.ExternalApp;

var builder = Host.CreateApplicationBuilder(args);

builder.ConfigureForProductComponent(Product.V6.AntivirusService);
builder.AddConfigurationForProductComponent(Product.V6.StorageCenter);

builder.AddDevelopmentTools();

builder.Services.AddServiceTaskImplementation<AntivirusFileScanTask>()
    .ForComponent(Product.V6.AntivirusService.FileScanTask)
    .WithPeriod<AntivirusFileScanTaskPeriodEvaluator>();

builder.Services.AddSingleton<IExternalApp, ExternalApp>();

// Both providers are registered under IAntivirusProvider, so the task receives them together as an
// IEnumerable and chooses one by Type.
builder.Services.AddScoped<IAntivirusProvider, CommandLineAntivirusProvider>();
builder.Services.AddScoped<IAntivirusProvider, IcapAntivirusProvider>();

var app = builder.Build();
MeldaRix.Libraries.V6Compatibility.V6Config.SetServiceProvider(app.Services);

// init V6 settings if not set - MUST happen
app.HandleSettingsInitCommand();

// The app runs as a host when started as a platform service or when the first argument is
// "service" in any case. Otherwise it runs one pass in a fresh scope, so the scoped providers and
// options snapshots are resolved once for that pass.
var runMode = args.Length > 0 ? args[0].ToLower() : "";
if (PlatformUtils.IsRunAsService() || runMode == "service")
{
    await app.RunAsync();
}
else
{
    if (!PlatformUtils.IsRunAsService() || runMode == "tool")
    {
        using var scope = app.Services.CreateScope();

        var serviceWorker = scope.ServiceProvider.GetRequiredKeyedService<IServiceTask>(Product.V6.AntivirusService.FileScanTask.Id);
        await serviceWorker.Execute(CancellationToken.None);
    }
}
