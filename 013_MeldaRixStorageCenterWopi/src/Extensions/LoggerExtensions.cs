/*
 * Adds ILogger error and information overloads that take a key/value log state, flatten it into
 * one string and log that string as the message. Overloads with a message go through
 * CreateLogMessage, which formats the message with its args and appends the flattened state;
 * overloads without a message log the flattened state alone.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Microsoft.Extensions.Logging;

namespace MeldaRix.StorageCenter.Wopi.Extensions {
    public static class LoggerExtensions {
        public static void LogError(this ILogger logger, Exception exception, IDictionary<string,object> logState, string message, params object[] args) {
            logger.LogError(exception, CreateLogMessage(logState, message, args));
        }
        public static void LogError(this ILogger logger, Exception exception, IDictionary<string,object> logState) {
            logger.LogError(exception, ConvertStateToLogString(logState));
        }
        public static void LogError(this ILogger logger, IDictionary<string,object> logState, string message, params object[] args) {
            logger.LogError(CreateLogMessage(logState, message, args));
        }

        public static void LogInformation(this ILogger logger, Exception exception, IDictionary<string,object> logState, string message, params object[] args) {
            logger.LogInformation(exception, CreateLogMessage(logState, message, args));
        }
        public static void LogInformation(this ILogger logger, Exception exception, IDictionary<string,object> logState) {
            logger.LogInformation(exception, ConvertStateToLogString(logState));
        }
        public static void LogInformation(this ILogger logger, IDictionary<string,object> logState, string message, params object[] args) {
            logger.LogInformation(CreateLogMessage(logState, message, args));
        }

        /// <summary>
        /// Entries whose value is neither null nor a string are dropped, so {LogId: "a", Count: 5}
        /// becomes "LogId: a". A null state yields null, and an empty or fully filtered state
        /// yields an empty string.
        /// </summary>
        private static string ConvertStateToLogString(IDictionary<string,object> logState) {
            // Some special formatting for slim log state, without having to use a StringBuilder to build the string programmatically.
            // Keep only null and string values and format each key/value pair for the output message
            return logState == null ? null : string.Join("; ", 
                logState.Where(kvp => kvp.Value is null or string)
                        .Select(kvp => (string)$"{kvp.Key}: {kvp.Value}"));
        }
        /// <summary>
        /// Example: message "Failed {0}", args ["x"] and state {LogId: "a"} give "Failed x LogId:
        /// a". With an empty state string only the formatted message is returned.
        /// </summary>
        private static string CreateLogMessage(IDictionary<string,object> logState, string message, params object[] args) {
            var stateString = ConvertStateToLogString(logState);
            var formattedMessage = FormatMessage(message, args);
            
            if (string.IsNullOrEmpty(stateString)) {
                return formattedMessage;
            }

            if (string.IsNullOrEmpty(message)) {
                return stateString;
            }

            return (string)$"{formattedMessage} {stateString}";
        }
        private static string FormatMessage(string message, params object[] args) {
            if (message == null) {
                return null;
            }

            // Without args the message is returned as is, so literal braces need no escaping. With
            // args, string.Format applies, and a placeholder index beyond the args throws
            // FormatException.
            return (args.Length == 0) ? message : string.Format(message, args);
        }
    }
}
