using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Primitives;

namespace MeldaRix.StorageCenter.Common.Infrastructure.Configuration;

public class SzcConfigurationManagerOptions
{
    /// <summary>
    /// Load errors are still recorded, but not logged.
    /// </summary>
    public bool SuppressSourceErrorLogging { get; set; }
}

public record ConfigurationLoadError(string Path, string Message, Exception? Exception);

/// <summary>
/// A ConfigurationManager that also records the files that failed to load, so one broken file is
/// skipped and reported instead of stopping the whole configuration. Serves as the options and as
/// the state manager.
/// </summary>
public class SzcConfigurationManager : IOptionsManager, IStateManager, IDisposable
{
    private readonly ConfigurationManager _manager;
    private readonly ILogger? _logger;
    private readonly List<ConfigurationLoadError> _loadErrors = new();

    public SzcConfigurationManager(ConfigurationManager manager) : this(manager, false, null)
    {
    }

    public SzcConfigurationManager(ConfigurationManager manager, bool suppressSourceErrorLogging, ILogger? logger)
    {
        _manager = manager;
        _logger = logger;
        Options = new SzcConfigurationManagerOptions { SuppressSourceErrorLogging = suppressSourceErrorLogging };
    }

    public SzcConfigurationManagerOptions Options { get; }

    public IReadOnlyList<ConfigurationLoadError> ConfigurationLoadErrors
    {
        get
        {
            lock (_loadErrors)
                return _loadErrors.ToList();
        }
    }

    public void RegisterConfigurationLoadError(string path, string message, Exception? exception)
    {
        lock (_loadErrors)
            _loadErrors.Add(new ConfigurationLoadError(path, message, exception));

        if (!Options.SuppressSourceErrorLogging)
            _logger?.LogWarning(exception, "Configuration source '{path}' could not be loaded: {message}", path, message);
    }

    public string? this[string key]
    {
        get => _manager[key];
        set => _manager[key] = value;
    }

    public IConfigurationSection GetSection(string key) => _manager.GetSection(key);

    public IEnumerable<IConfigurationSection> GetChildren() => _manager.GetChildren();

    public IChangeToken GetReloadToken() => ((IConfiguration)_manager).GetReloadToken();

    public IDictionary<string, object> Properties => ((IConfigurationBuilder)_manager).Properties;

    public IList<IConfigurationSource> Sources => _manager.Sources;

    public IConfigurationBuilder Add(IConfigurationSource source)
    {
        ((IConfigurationBuilder)_manager).Add(source);
        return this;
    }

    /// <summary>
    /// Sources are loaded as they are added, so building returns this manager itself.
    /// </summary>
    public IConfigurationRoot Build() => this;

    public IEnumerable<IConfigurationProvider> Providers => ((IConfigurationRoot)_manager).Providers;

    public void Reload() => ((IConfigurationRoot)_manager).Reload();

    public void Dispose() => _manager.Dispose();
}
