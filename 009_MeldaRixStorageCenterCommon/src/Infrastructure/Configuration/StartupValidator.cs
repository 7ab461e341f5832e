/*
 * Logs startup diagnostics inside one logging scope, in a fixed order. It logs the entry assembly
 * name and version, then every configuration source of the options manager and then the state
 * manager. Last, it walks each registered options component's storage items and runs their
 * validators. Validators are looked up by each storage item's type, so state types and
 * descendants' types are visited too. A missing validator is only logged, while an exception from
 * a validator escapes Validate.
 */
using System.Diagnostics;
using System.Reflection;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Configuration.Json;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using MeldaRix.StorageCenter.Common.Extensions;

namespace MeldaRix.StorageCenter.Common.Infrastructure.Configuration;

public class StartupValidator(
    ILogger<StartupValidator> logger,
    IOptionsManager optionManager,
    IStateManager stateManager,
    IOptions<ComponentRegistrationOptions> components) : IStartupValidator
{
    public void Validate()
    {
        using var _ = MeldaRix.StorageCenter.Common.Extensions.LoggerExtensions.BeginScope(logger, "Validate");

        ReportAssemblyInfo();
        ReportConfigurationSourcesInfo(optionManager);
        ReportConfigurationSourcesInfo(stateManager);
        ReportOptionsValidation();
    }

    private void ReportOptionsValidation()
    {
        foreach (var opt in components.Value.Options)
        {
            foreach (var (type, path, section) in opt.ConfigurationStorage)
            {
                logger.LogInformation($"Validating {opt.Id} component options of type {type.Name} in section {section} from '{path}'");

                if (components.Value.OptionValidators.TryGetValue(type, out var validator))
                {
                    validator();
                }
                else
                {
                    logger.LogInformation("No validators found");
                }
            }
        }
    }

    private void ReportConfigurationSourcesInfo(IConfigurationManager manager)
    {
        foreach (var source in manager.Sources)
        {
            if (source is JsonConfigurationSource jsonSource)
            {
                var path = jsonSource.Path;

                if (jsonSource is FileConfigurationSource fileSource)
                {
                    // Physical file sources keep a path relative to the provider root, so the root
                    // is prepended to log the full file path; other providers log the stored path
                    // as is.
                    if (fileSource.FileProvider is PhysicalFileProvider physicalProvider && fileSource.Path is not null)
                    {
                        path = Path.Combine(physicalProvider.Root, fileSource.Path);
                    }
                }

                logger.LogInformation($"Configuration source: {path}, TrackingChanges: {jsonSource.ReloadOnChange}");
            }
            else
            {
                // Sources other than JSON are logged by their type name only.
                logger.LogInformation("Configuration source: " + source.GetType().Name);
            }
        }
    }

    private void ReportAssemblyInfo()
    {
        logger.LogInformation("Base directory : " + AppContext.BaseDirectory);

        var assembly = Assembly.GetEntryAssembly();

        // GetEntryAssembly can return null, for instance when called from unmanaged code, so
        // assembly details are then skipped.
        if (assembly != null)
        {
            FileVersionInfo info = FileVersionInfo.GetVersionInfo(assembly!.Location);
            logger.LogInformation("Assembly Name : " + assembly?.FullName);
            logger.LogInformation("Assembly Version: " + info.ProductVersion);
        }
    }
}
