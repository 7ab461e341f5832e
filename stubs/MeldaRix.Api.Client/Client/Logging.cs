// Stands in for the maker's API client SDK (MeldaRix.Api.Client.Logging): the logger the client writes to.
using System;

namespace MeldaRix.Api.Client.Logging
{
    [Flags]
    public enum LogLevel
    {
        Trace = 1,
        Debug = 2,
        Info = 4,
        Warn = 8,
        Error = 16,
        Fatal = 32
    }

    public interface ILogger
    {
        LogLevel LogLevel { get; set; }
        bool LogCallerMember { get; }
        void Trace(string message);
        void Trace(Exception exception, string message);
        void Debug(string message);
        void Debug(Exception exception, string message);
        void Info(string message);
        void Info(Exception exception, string message);
        void Warn(string message);
        void Warn(Exception exception, string message);
        void Error(string message);
        void Error(Exception exception, string message);
        void Fatal(string message);
        void Fatal(Exception exception, string message);
    }

    internal static class LoggerExtensions
    {
        public static void Log(this ILogger logger, LogLevel level, string message, Exception ex = null)
        {
            if (logger == null || (logger.LogLevel & level) == 0) return;
            switch (level)
            {
                case LogLevel.Trace: if (ex == null) logger.Trace(message); else logger.Trace(ex, message); break;
                case LogLevel.Debug: if (ex == null) logger.Debug(message); else logger.Debug(ex, message); break;
                case LogLevel.Info: if (ex == null) logger.Info(message); else logger.Info(ex, message); break;
                case LogLevel.Warn: if (ex == null) logger.Warn(message); else logger.Warn(ex, message); break;
                case LogLevel.Error: if (ex == null) logger.Error(message); else logger.Error(ex, message); break;
                default: if (ex == null) logger.Fatal(message); else logger.Fatal(ex, message); break;
            }
        }
    }
}
