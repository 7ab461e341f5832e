/*
 * Wires the WOPI logging interface to log4net. Logger configures log4net from the application's
 * XML configuration once, in its static constructor, and hands out plain log4net loggers or
 * OnPremWopiLogger instances. Each OnPremWopiLogger call turns the state dictionary into "key:
 * value" pairs, joins them after the formatted message, and writes the result at the mapped
 * log4net level, passing the exception along when one is given.
 */
namespace MeldaRix.Storage.Wopi.Operations
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using log4net;
    using MeldaRix.Storage.Wopi.Operations;

    public class Logger
    {
        /// <summary>
        /// A static constructor runs once, before the first use of any Logger static member, so
        /// configuration happens on the first GetLogger or GetWopiLogger call; creating
        /// OnPremWopiLogger directly does not run it.
        /// </summary>
        static Logger()
        {
            log4net.Config.XmlConfigurator.Configure();
        }

        public static ILog GetLogger(Type t)
        {
            return LogManager.GetLogger(t);
        }

        public static IWopiLogger<T> GetWopiLogger<T>() {
            // A new instance is returned on every call, each with its log4net logger named after
            // T.
            return new OnPremWopiLogger<T>();
        }
    }

    public class OnPremWopiLogger<T> : IWopiLogger<T> {

        /// <summary>
        /// Named after the type argument, so entries are grouped by the class that asked for the
        /// logger.
        /// </summary>
        private readonly log4net.ILog _logger = LogManager.GetLogger(typeof(T));
        
        
        public void LogCritical(Exception exception, IDictionary<string, object> logState, string message, params object[] args) {
            _logger.Fatal(CreateLogMessage(logState, message, args), exception);
        }

        public void LogCritical(Exception exception, IDictionary<string, object> logState) {
            _logger.Fatal(ConvertStateToLogString(logState), exception);

        }


        public void LogCritical(IDictionary<string, object> logState, string message, params object[] args) {
            _logger.Fatal(CreateLogMessage(logState, message, args));
        }

        public void LogDebug(Exception exception, IDictionary<string, object> logState, string message, params object[] args) {
            _logger.Debug(CreateLogMessage(logState, message, args), exception);
        }

        public void LogDebug(Exception exception, IDictionary<string, object> logState) {
            _logger.Debug(ConvertStateToLogString(logState),exception);
        }

        public void LogDebug(IDictionary<string, object> logState, string message, params object[] args) {
            _logger.Debug(CreateLogMessage(logState, message, args));
        }

        public void LogError(Exception exception, IDictionary<string, object> logState, string message, params object[] args) {
            _logger.Error(CreateLogMessage(logState, message, args), exception);
        }

        public void LogError(Exception exception, IDictionary<string, object> logState) {
            _logger.Error(ConvertStateToLogString(logState),exception);
        }

        
        public void LogError(IDictionary<string, object> logState, string message, params object[] args) {
            _logger.Error(CreateLogMessage(logState, message, args));
        }

        public void LogInformation(Exception exception, IDictionary<string, object> logState, string message, params object[] args) {
            _logger.Info(CreateLogMessage(logState, message, args), exception);
        }

        public void LogInformation(Exception exception, IDictionary<string, object> logState) {
            _logger.Info(ConvertStateToLogString(logState), exception);
        }

        public void LogInformation(IDictionary<string, object> logState, string message, params object[] args) {
            _logger.Info(CreateLogMessage(logState, message, args));
        }

        /// <summary>
        /// log4net's ILog has no trace level, so every LogTrace overload writes at Debug and cannot
        /// be filtered apart from LogDebug.
        /// </summary>
        public void LogTrace(Exception exception, IDictionary<string, object> logState, string message, params object[] args) {
            _logger.Debug(CreateLogMessage(logState, message, args), exception);
        }

        public void LogTrace(Exception exception, IDictionary<string, object> logState) {
            _logger.Debug(ConvertStateToLogString(logState),exception);
        }

        public void LogTrace(IDictionary<string,object> logState, string message, params object[] args) {
            _logger.Debug(CreateLogMessage(logState, message, args));
        }

        public void LogWarning(Exception exception, IDictionary<string, object> logState, string message, params object[] args) {
            _logger.Warn(CreateLogMessage(logState, message, args), exception);
        }

        public void LogWarning(Exception exception, IDictionary<string, object> logState) {
            _logger.Warn(ConvertStateToLogString(logState), exception);
        }

        public void LogWarning(IDictionary<string, object> logState, string message, params object[] args) {
            _logger.Warn(CreateLogMessage(logState, message, args));
        }


        /// <summary>
        /// Only entries whose value is null or a string are written; numbers, booleans, dates and
        /// nested dictionaries are skipped. For {A: "x", B: null, C: 5} the result is "A: x; B: ".
        /// A null state gives null and an empty one gives an empty string.
        /// </summary>
        private string ConvertStateToLogString(IDictionary<string, object> logState) {
            if (logState == null) return null;

            // Convert the logState into a formatted string.
            return string.Join("; ",
                               logState.Where(kvp => kvp.Value == null || kvp.Value is string)
                                       .Select(kvp => string.Format("{0}: {1}", kvp.Key, kvp.Value)));

        }
        /// <summary>
        /// With no usable state the formatted message alone is returned, and with a null or empty
        /// message the state string alone; otherwise the message comes first, then a space, then
        /// the state. Emptiness is tested on the raw message, not the formatted one.
        /// </summary>
        private string CreateLogMessage(IDictionary<string, object> logState, string message, params object[] args) {
            // Convert the logState into a formatted string.
            string logMessage = ConvertStateToLogString(logState);

            string formattedMessage = FormatMessage(message, args);
            if (string.IsNullOrEmpty(logMessage))
                return formattedMessage;
            if (string.IsNullOrEmpty(message))
                return logMessage;
            return $"{formattedMessage} {logMessage}";
        }

        private string FormatMessage(string message, params object[] args) {
            if (message == null)
                return null;

            // Without arguments the message is returned as is, so braces in it are not parsed as
            // format items; with arguments, String.Format throws FormatException if a placeholder
            // does not match the arguments.
            if (args.Length == 0)
                return message;

            return String.Format(message, args);
        }
    }
}
