/*
 * Sets up the default log4net repository in code, at most once. AddLogging calls
 * ConfigureRepository only while the repository reports it is unconfigured, and
 * ConfigureRepository marks it configured at the end, so later calls change nothing. The root
 * logger gets a rolling file appender when a log path is given, and always a debug appender.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using log4net;
using log4net.Appender;
using log4net.Core;
using log4net.Layout;
using log4net.Repository;
using log4net.Repository.Hierarchy;

namespace MeldaRix.Libraries.Logging
{
        [ExcludeFromCodeCoverage]
        public static class SzcLoggerSetup
        {
                public static void AddLogging(SzcLoggerConfiguration config)
                {
                        var result = LogManager.GetRepository();
                        // With ?. and == false, a null repository skips configuration just as an
                        // already configured one does.
                        if (result?.Configured == false)
                        {
                                ConfigureRepository(config);
                        }
                }
        
                /// <summary>
                /// Initial setup done here
                /// Loggers will be read in from the current config
                /// </summary>
                static void ConfigureRepository(SzcLoggerConfiguration config)
                {
                        PatternLayout layout = new PatternLayout("%date [%thread] %level %logger %property{NDC} - %message%newline");
                        // log4net layouts and appenders need ActivateOptions after their
                        // properties are set and before they are used.
                        layout.ActivateOptions();

                        Hierarchy repo = (Hierarchy)LogManager.GetRepository();
                        // The repository threshold caps all output at Info and above, or lets
                        // everything through when extended logging is on. The root level of All
                        // leaves filtering to this threshold.
                        repo.Threshold = config.EnableExtendedLogging ? Level.All : Level.Info;
                        repo.Root.Level = Level.All;

                        if (!string.IsNullOrWhiteSpace(config.LogFilesPath))
                        {
                                // A _YYYYMM.log suffix in the path is replaced with '-', and
                                // StaticLogFileName false appends the date pattern, so
                                // app_YYYYMM.log gives names like app-yyyy-MM-dd.log. Composite
                                // mode rolls by date and at 10MB, keeping up to 5 size backups.
                                var fileAppender = new RollingFileAppender
                                {
                                        Name = "file",
                                        File = config.LogFilesPath?.Replace("_YYYYMM.log", "-"),
                                        AppendToFile = true,
                                        RollingStyle = RollingFileAppender.RollingMode.Composite,
                                        DatePattern = "yyyy-MM-dd'.log'",
                                        MaxSizeRollBackups = 5,
                                        MaximumFileSize = "10MB",
                                        StaticLogFileName = false,
                                        Layout = layout
                                };
                                fileAppender.ActivateOptions();
                                repo.Root.AddAppender(fileAppender);
                        }

                        PatternLayout layout2 = new PatternLayout("%date [%thread] %level %property{NDC} - %message%newline");

                        layout2.ActivateOptions();
                    
                        // The debug appender writes every level with a layout that leaves out the
                        // logger name, but the repository threshold still applies above it.
                        DebugAppender logderr = new DebugAppender
                        {
                                Threshold = Level.All,
                                Layout = layout2
                        };
                        
                        logderr.ActivateOptions();
                        repo.Root.AddAppender(logderr);
                        // Setting Configured is what makes AddLogging skip later calls, and
                        // RaiseConfigurationChanged then notifies the repository's listeners.
                        repo.Configured = true;
                        repo.RaiseConfigurationChanged(EventArgs.Empty);
                }
        }
}
