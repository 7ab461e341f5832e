/*
 * Configures log4net once per process for SzcLoggerInternal. When the default repository is not
 * yet configured, it sets the threshold and attaches appenders to the root logger. A size- and
 * date-rolling file appender is added only when a path is given, and a DebugAppender is always
 * added. Marking the repository configured makes later AddLogging calls do nothing.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using log4net;
using log4net.Appender;
using log4net.Core;
using log4net.Layout;
using log4net.Repository.Hierarchy;

namespace MeldaRix.Libraries.Logging
{
    [ExcludeFromCodeCoverage]
    public static class SzcLoggerSetup
    {
        public static void AddLogging(SzcLoggerConfiguration config)
        {
            // A null repository gives null == false, which is false, so configuration is skipped
            // in that case too.
            if (LogManager.GetRepository()?.Configured == false)
            {
                ConfigureRepository(config);
            }
        }

        private static void ConfigureRepository(SzcLoggerConfiguration config)
        {
            var layout = new PatternLayout("%date [%thread] %level %logger %property{NDC} - %message%newline");
            layout.ActivateOptions();

            var repository = LogManager.GetRepository() as Hierarchy;
            // The root level is All, so this repository threshold alone decides whether Debug
            // lines are written.
            repository.Threshold = (config.EnableExtendedLogging ? Level.All : Level.Info);
            repository.Root.Level = Level.All;

            if (!string.IsNullOrWhiteSpace(config.LogFilesPath))
            {
                var rollingFileAppender = new RollingFileAppender
                {
                    Name = "file",
                    File = config.LogFilesPath?.Replace("_YYYYMM.log", "-"),
                    AppendToFile = true,
                    RollingStyle = RollingFileAppender.RollingMode.Composite,
                    DatePattern = @"yyyy-MM-dd'.log'",
                    MaxSizeRollBackups = 5,
                    MaximumFileSize = "10MB",
                    StaticLogFileName = false,
                    Layout = layout
                };
                rollingFileAppender.ActivateOptions();
                repository.Root.AddAppender(rollingFileAppender);
            }

            // The debug output layout omits the logger name but keeps the NDC scope tags.
            var consoleLayout = new PatternLayout("%date [%thread] %level %property{NDC} - %message%newline");
            consoleLayout.ActivateOptions();
            var appender = new DebugAppender
            {
                Threshold = Level.All,
                Layout = consoleLayout
            };
            appender.ActivateOptions();
            repository.Root.AddAppender(appender);

            // Setting Configured is what stops AddLogging from adding a second set of appenders.
            repository.Configured = true;
            repository.RaiseConfigurationChanged(EventArgs.Empty);
        }
    }
}
