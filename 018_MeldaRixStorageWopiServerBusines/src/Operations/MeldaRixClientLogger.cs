/*
 * Routes MeldaRix SDK log calls into log4net under this class's logger. Message overloads write a
 * fixed placeholder. Exception overloads write a fixed prefix plus the described exception. Both
 * ignore the message argument. LogLevel is only stored; no method filters on it, so the log4net
 * configuration decides what gets written.
 */
using log4net;
using MeldaRix.Api.Client;
using MeldaRix.Api.Client.Logging;
using System;

namespace MeldaRix.Storage.Wopi.Server.BusinessLogic.Operations
{
    /// <summary>
    /// Adapts the MeldaRix SDK logger to log4net. The SDK's message text is never written. Each
    /// call writes a fixed line per level, plus the exception as described by
    /// LogRedaction.DescribeException.
    /// </summary>
    public class MeldaRixClientLogger : ILogger
    {
        /// <summary>
        /// log4net returns the same named logger for this type, so each instance writes to one
        /// shared logger.
        /// </summary>
        ILog _logger = LogManager.GetLogger(typeof(MeldaRixClientLogger));

        /// <summary>
        /// The level passed in is kept for the SDK side only; nothing in this class reads it.
        /// </summary>
        public MeldaRixClientLogger(LogLevel logLevel)
        {
            LogLevel = logLevel;
        }

        /// <summary>
        /// Fixed false with no setter.
        /// </summary>
        public bool LogCallerMember => false;

        public LogLevel LogLevel { get; set; }

        public void Debug(string message)
        {
            _logger.Debug("MeldaRix SDK debug event; details omitted.");
        }

        public void Debug(Exception exception, string message)
        {
            _logger.Debug("MeldaRix SDK debug exception: " + MeldaRix.Storage.Wopi.Server.BusinessLogic.Security.LogRedaction.DescribeException(exception));
        }

        public void Error(string message)
        {
            _logger.Error("MeldaRix SDK error; details omitted.");
        }

        public void Error(Exception exception, string message)
        {
            _logger.Error("MeldaRix SDK error: " + MeldaRix.Storage.Wopi.Server.BusinessLogic.Security.LogRedaction.DescribeException(exception));
        }

        public void Fatal(string message)
        {
            _logger.Fatal("MeldaRix SDK fatal error; details omitted.");
        }

        public void Fatal(Exception exception, string message)
        {
            _logger.Fatal("MeldaRix SDK fatal error: " + MeldaRix.Storage.Wopi.Server.BusinessLogic.Security.LogRedaction.DescribeException(exception));
        }

        public void Info(string message)
        {
            _logger.Info("MeldaRix SDK information event; details omitted.");
        }

        public void Info(Exception exception, string message)
        {
            _logger.Info("MeldaRix SDK information exception: " + MeldaRix.Storage.Wopi.Server.BusinessLogic.Security.LogRedaction.DescribeException(exception));
        }

        /// <summary>
        /// Trace maps to log4net Debug, since log4net's ILog has no trace level.
        /// </summary>
        public void Trace(string message)
        {
            _logger.Debug("MeldaRix SDK trace event; details omitted.");
        }

        public void Trace(Exception exception, string message)
        {
            _logger.Debug("MeldaRix SDK trace exception: " + MeldaRix.Storage.Wopi.Server.BusinessLogic.Security.LogRedaction.DescribeException(exception));
        }

        public void Warn(string message)
        {
            _logger.Warn("MeldaRix SDK warning; details omitted.");
        }

        public void Warn(Exception exception, string message)
        {
            _logger.Warn("MeldaRix SDK warning exception: " + MeldaRix.Storage.Wopi.Server.BusinessLogic.Security.LogRedaction.DescribeException(exception));
        }
    }

}
