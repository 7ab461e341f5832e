/*
 * Adds two configuration helpers: a debounced change subscription, and a JSON-file registration
 * that skips files already added to the builder and routes load failures to the builder's error
 * registry or a logger instead of throwing.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Primitives;
using MeldaRix.StorageCenter.Common.Infrastructure.Configuration;
using MeldaRix.StorageCenter.Common.Utilities;

namespace MeldaRix.StorageCenter.Common.Infrastructure.ConfigurationExtensions
{
    public static class ConfigurationExtensions
    {
        public static void OnChange(this IConfiguration config, Action action)
        {
            // Each subscription gets its own debouncer; ChangeToken.OnChange fetches a new reload
            // token after every change, so the callback keeps firing across reloads.
            var debouncer = new ChangeTokenDebouncer();

            ChangeToken.OnChange(config.GetReloadToken, () => debouncer.Debounce(action));
        }

        public static void TryAddJsonFile(
            this IConfigurationBuilder builder,
            string filePath,
            bool optional,
            bool trackChanges,
            ILogger? errorLogger = default)
        {
            bool isExists;

            var jsonConfigSources = builder.Sources.OfType<Microsoft.Extensions.Configuration.Json.JsonConfigurationSource>();

            // A rooted path is matched against each source's provider root joined with its
            // relative path, the form ResolveFileProvider leaves behind; a relative path is
            // matched against the stored path text only, case-insensitively in both cases.
            if (Path.IsPathRooted(filePath))
                isExists = jsonConfigSources.FirstOrDefault(x =>
                                            x.FileProvider is PhysicalFileProvider fIle &&
                                            string.Equals(Path.Combine(fIle.Root, x.Path!), filePath, StringComparison.OrdinalIgnoreCase)) != null;
            else
                isExists = jsonConfigSources.FirstOrDefault(x =>
                                                string.Equals(x.Path, filePath, StringComparison.OrdinalIgnoreCase)) != null;

            if (isExists) return;

            builder.AddJsonFile(
                cfg =>
                {
                    cfg.OnLoadException = context =>
                    {
                        if (builder is SzcConfigurationManager manager)
                        {
                            manager.RegisterConfigurationLoadError(
                                context.Provider.Source.Path ?? "<no source info>",
                                context.Exception.Message,
                                context.Exception);

                            if (!manager.Options.SuppressSourceErrorLogging)
                                errorLogger?.LogError(context.Exception, "Could not load file: {file}", context.Provider.Source.Path);
                        }
                        else
                            errorLogger?.LogError(context.Exception, "Could not load file: {file}", context.Provider.Source.Path);

                        // Ignoring the error keeps a bad or missing file from failing the whole
                        // configuration load.
                        context.Ignore = true;
                    };
                    cfg.Path = filePath;
                    cfg.Optional = optional;
                    // Waits 1000 ms after a file change before reloading.
                    cfg.ReloadDelay = 1000;
                    cfg.ReloadOnChange = trackChanges;
                    cfg.ResolveFileProvider();
                });
        }
    }
}
