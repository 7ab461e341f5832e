/*
 * Registers JSON sources for the shared defaults and for a component's storage files, picking
 * files by the type they hold. Options files are watched for changes and state files are not;
 * every file goes through TryAddJsonFile, so a path already present is not added twice.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Logging;
using MeldaRix.StorageCenter.Common.Configuration;
using MeldaRix.StorageCenter.Common.Extensions;

namespace MeldaRix.StorageCenter.Common.Infrastructure.ConfigurationExtensions
{
    public static partial class ProductComponentConfigurationExtensions
    {
        public static IConfigurationBuilder AddDefaultConfiguration(this IConfigurationBuilder builder)
        {
            var defaultConfigFileName = "default.settings.json";
            var baseFolder = AppContext.BaseDirectory.EnsureEndsWithDirectorySeparator();

            // A copy under a bin subfolder of the base directory wins over one next to the
            // executable.
            var defaultJsonPath = File.Exists(baseFolder + "bin\\" + defaultConfigFileName)
                                    ? baseFolder + "bin\\" + defaultConfigFileName
                                    : baseFolder + defaultConfigFileName;

            builder.TryAddJsonFile(defaultJsonPath, optional: false, trackChanges: false);

            // Added after the required defaults, so its keys override theirs.
            builder.TryAddJsonFile(
                Path.Combine(CommonAppFolders.ConfigsFolder, "common.settings.json"),
                optional: true,
                trackChanges: true);

            return builder;
        }

        public static IConfigurationBuilder AddComponentConfiguration(
            this IConfigurationBuilder builder,
            Infrastructure.Configuration.ProductComponent component,
            ILogger? logger = default)
        {
            // Options storage items are watched, so edits to their files reload.
            return builder.AddComponentStorage<ComponentOptionsBase>(component, true, logger);
        }

        public static IConfigurationBuilder AddComponentState(
            this IConfigurationBuilder builder,
            Infrastructure.Configuration.ProductComponent component,
            ILogger? logger = default)
        {
            return builder.AddComponentStorage<ComponentStateBase>(component, false, logger);
        }

        public static IConfigurationBuilder AddComponentStorage<T>(
            this IConfigurationBuilder builder,
            Infrastructure.Configuration.ProductComponent component,
            bool shouldTrack,
            ILogger? logger = default)
        {
            // Only storage items whose type equals or derives from T are added, each as an
            // optional file.
            foreach(var storageItem in component.ConfigurationStorage.Where(x=>x.Type.IsAssignableTo(typeof(T))))
                builder.TryAddJsonFile(storageItem.FilePath, optional: true, trackChanges: shouldTrack, logger);

            return builder;
        }
    }
}
