/*
 * Builds log4net repositories and hands out Log4NetLogger instances. The default repository is
 * reset and rebuilt with console and debug appenders, plus a rolling file appender when a folder
 * and file name are available. This happens at construction and again whenever a configuration
 * change alters the file path, file name or no-cache flag. The static helpers create separate
 * "bootstrap" and "console" repositories once per process, for logging outside dependency
 * injection. Dispose shuts down all repositories so that file handles are released.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using log4net;
using log4net.Appender;
using log4net.Core;
using log4net.Layout;
using log4net.Repository.Hierarchy;
using MeldaRix.StorageCenter.Common.Extensions;
using MeldaRix.StorageCenter.Common.Infrastructure.ConfigurationExtensions;
using FileAppenderLockingModelBase = log4net.Appender.FileAppender.LockingModelBase;
using ILogger = Microsoft.Extensions.Logging.ILogger;

namespace MeldaRix.StorageCenter.Common.Infrastructure.Logging;

[ProviderAlias("Log4Net")]
public sealed class Log4NetLoggerProvider : ILoggerProvider
{
    /// <summary>
    /// %logger{2} prints only the last two name segments, so "SF.SC.Data.Sync" appears as
    /// "Data.Sync"; %property{NDC} appends the current scope stack.
    /// </summary>
    private const string LogPattern = "%date [%thread] %level %logger{2}%property{NDC} - %message%newline";

    /// <summary>
    /// Caches one logger per category name; the first instance stored for a name is returned on
    /// later calls.
    /// </summary>
    private readonly ConcurrentDictionary<string, ILogger> _loggers = new();

    //Should one of these settings change, the provider has to be rebuild,
    // because change subscription is not provider specific, but a global action on each change.
    private string _logFilePath;
    private string? _logFileName;
    private bool _noCache;

    public Log4NetLoggerProvider(IOptionsMonitor<Log4NetLoggerOptions> options, IConfiguration configuration)
    {
        _logFilePath = options.CurrentValue.LogFilePath;
        _logFileName = options.CurrentValue.LogFileName;
        _noCache = options.CurrentValue.NoCache;
        ConfigureProvider();
        //this provider (not logger!) is initially created on first logger creation (see ILoggerFactory.CreateLogger
        //aaand this provider is unfortunately registered as singleton. so we cant expect this constructor to be called with updated settings(ie. binded from appsettings.json during startup)
        //at least when used as ILoggerProvider. so we need to use a IOptionsMonitor<Log4NetLoggerOptions> here
        //when provider is a singleton, updates are triggered by the IOptionsMonitor. But we need to rebuild the provider in our case.
        //For that we subscribe to the settings change.
        configuration.OnChange(() =>
        {
            // Compares the current options with the snapshot in the fields; configuration changes
            // that leave all three values alone do not rebuild the repository.
            var o = options.CurrentValue;
            if (o.LogFilePath != _logFilePath ||
                o.LogFileName != _logFileName ||
                o.NoCache != _noCache)
            {
                _logFilePath = o.LogFilePath;
                _logFileName = o.LogFileName;
                _noCache = o.NoCache;
                // Updates the snapshot before rebuilding, so the next change is compared against
                // the values now in effect.
                ConfigureProvider();
            }
        });
    }

    public static ILogger BootstrapLogger<T>(string fileNamePostfix)
    {
        const string repositoryName = "bootstrap";

        // Looks for a repository with this name that is already configured, so later calls skip
        // setup and only create a new logger.
        if (LogManager.GetAllRepositories().FirstOrDefault(x => x.Name == repositoryName && x.Configured) is null)
        {
            var repository = (Hierarchy)LogManager.CreateRepository(repositoryName);
            Directory.CreateDirectory(CommonAppFolders.LogsFolder);
            // Example: "MeldaRix.StorageCenter.Data.Sync" becomes "bs-data-sync".
            fileNamePostfix = fileNamePostfix.Replace("MeldaRix.StorageCenter.", "").ToLower().Replace('.', '-');
            // The file is named with a "bs-" prefix, for example "bs-data-sync". It flushes on
            // every write, and its locking model deletes the file again if it stays empty.
            AddFile(repository, LogPattern, CommonAppFolders.LogsFolder, $"bs-{fileNamePostfix}", true, new MinimalLockDeleteEmpty());

            repository.Configured = true;
            repository.RaiseConfigurationChanged(EventArgs.Empty);
        }

        // FullName can be null for some generic types, so the short name is used as a fallback.
        return new Log4NetLogger(repositoryName, typeof(T).FullName ?? typeof(T).Name);
    }

    public static ILogger ConsoleLogger(string toolName)
    {
        const string repositoryName = "console";

        if (LogManager.GetAllRepositories().FirstOrDefault(x => x.Name == repositoryName && x.Configured) is null)
        {
            var repository = (Hierarchy)LogManager.CreateRepository(repositoryName);
            Directory.CreateDirectory(CommonAppFolders.LogsFolder);
            // Example: "MeldaRix.StorageCenter.Tools.Import" becomes "tools-import"; this value is
            // also the logger name on the return line below.
            toolName = toolName.Replace("MeldaRix.StorageCenter.", "").ToLower().Replace('.', '-');
            // The console shows only the bare message at Info and above, while the file records
            // every level with date, level and scope.
            AddConsole(repository, "%message%newline", Level.Info);
            AddFile(repository, "%date %level %property{NDC} - %message%newline", CommonAppFolders.LogsFolder, toolName, true, new MinimalLockDeleteEmpty());
            repository.Configured = true;
            repository.RaiseConfigurationChanged(EventArgs.Empty);
        }

        return new Log4NetLogger(repositoryName, toolName);
    }

    public ILogger CreateLogger(string categoryName)
    {
        return _loggers.GetOrAdd(categoryName, new Log4NetLogger(categoryName));
    }

    public void Dispose()
    {
        // Shutdown closes the appenders of every repository, including the bootstrap and console
        // ones; exceptions are swallowed so disposal never throws.
        _loggers.Clear();
        try
        {
            //basically for avoiding a locked logfiles and the IIS pool process, when an app using the library is unloaded
            foreach (var repository in LogManager.GetAllRepositories())
            {
                repository.Shutdown();
            }
        }
        catch
        {
            //ignored
        }
    }

    private void ConfigureProvider()
    {
        // Resetting removes all appenders from the default repository, so repeated rebuilds do not
        // stack duplicate appenders.
        LogManager.ResetConfiguration();
        var repository = LogManager.GetRepository() as Hierarchy;
        // Threshold and root level are both All, so every event reaches the appenders, matching
        // the logger's IsEnabled returning true.
        repository!.Threshold = Level.All;
        repository!.Root.Level = Level.All;
        AddConsole(repository, LogPattern);
        AddDebug(repository, LogPattern);
        // Only the default logs folder is created here; a custom folder that does not exist means
        // no file appender is added below.
        if (_logFilePath == CommonAppFolders.LogsFolder)
            Directory.CreateDirectory(_logFilePath.EnsureEndsWithDirectorySeparator());
        if (Directory.Exists(_logFilePath) && !string.IsNullOrWhiteSpace(_logFileName))
        {
            AddFile(repository, LogPattern, _logFilePath, _logFileName, _noCache);
        }

        repository.Configured = true;
        repository.RaiseConfigurationChanged(EventArgs.Empty);
    }

    private static void AddFile(Hierarchy repository, string logPattern, string logFolder, string fileName, bool noCache, FileAppenderLockingModelBase? lockMode = null)
    {
        var layout = new PatternLayout(logPattern);
        layout.ActivateOptions();

        // StaticLogFileName false appends the date pattern, so the file "app" is written as
        // "app-yyyy-MM-dd.log". Composite mode rolls daily and past 100MB. MaxSizeRollBackups -1
        // keeps every size backup, and CountDirection 1 numbers newer backups upward.
        // PreserveLogFileNameExtension keeps ".log" at the end of backup names.
        var appender = new RollingFileAppender
        {
            Name = "file",
            File = $"{logFolder.EnsureEndsWithDirectorySeparator()}{fileName}",
            AppendToFile = true,
            RollingStyle = RollingFileAppender.RollingMode.Composite,
            DatePattern = "-yyyy-MM-dd'.log'",
            PreserveLogFileNameExtension = true,
            MaxSizeRollBackups = -1,
            CountDirection = 1,
            MaximumFileSize = "100MB",
            StaticLogFileName = false,
            Layout = layout,
            ImmediateFlush = noCache
        };

        // With no lock mode given, the appender keeps log4net's default locking model.
        if (lockMode is not null)
            appender.LockingModel = lockMode;

        appender.ActivateOptions();
        repository.Root.AddAppender(appender);
    }

    /// <summary>
    /// MinimalLock opens the file only around each write; after each release this variant deletes
    /// the file if it is empty, so a run that logs nothing leaves no file behind. Delete failures
    /// are ignored.
    /// </summary>
    public class MinimalLockDeleteEmpty : FileAppender.MinimalLock
    {
        public override void ReleaseLock()
        {
            base.ReleaseLock();
            try
            {
                var logFile = new System.IO.FileInfo(CurrentAppender.File);
                if (logFile is { Exists: true } && logFile.Length <= 0)
                {
                    logFile.Delete();
                }
            }
            catch
            {
                //ignored
            }
        }
    }

    private static void AddDebug(Hierarchy repository, string logPattern)
    {
        var layout = new PatternLayout(logPattern);
        layout.ActivateOptions();

        // Sends every event to the debugger output channel.
        var appender = new DebugAppender
        {
            Threshold = Level.All,
            Layout = layout,
        };

        appender.ActivateOptions();
        repository.Root.AddAppender(appender);
    }

    private static void AddConsole(Hierarchy repository, string logPattern, Level? level = null)
    {
        var layout = new PatternLayout(logPattern);
        layout.ActivateOptions();

        var appender = new ConsoleAppender
        {
            Threshold = level ?? Level.All,
            Layout = layout,
        };

        appender.ActivateOptions();
        repository.Root.AddAppender(appender);
    }
}
