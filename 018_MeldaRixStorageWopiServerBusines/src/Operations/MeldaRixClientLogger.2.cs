namespace MeldaRix.Storage.Wopi.Server.BusinessLogic.Operations
{
    using log4net;
    using MeldaRix.Api.Client.Logging;

    /// <summary>
    /// This class is to log MeldaRix client logs
    /// </summary>
    public class MeldaRixClientLogger : ILogger
    {
        /// <summary>
        /// _logger the static logger
        /// </summary>
        private ILog _logger = LogManager.GetLogger(typeof(MeldaRixClientLogger));

        /// <summary>
        /// Initializes a new instance of the <see cref="MeldaRixClientLogger"/> class.
        /// </summary>
        /// <param name="logLevel"> log level</param>
        public MeldaRixClientLogger(LogLevel logLevel)
        {
            // The level is only stored; the log4net logger's own configuration still decides which
            // messages are written.
            this.LogLevel = logLevel;
        }

        /// <summary>
        /// Gets a value indicating whether LogCallerMember.
        /// </summary>
        /// <value>
        /// The log caller member.
        /// </value>
        public bool LogCallerMember => false;

        /// <summary>
        /// Gets or sets the level of the log.
        /// </summary>
        public LogLevel LogLevel { get; set; }

        /// <summary>
        /// logs an debug message
        /// </summary>
        /// <param name="message">log message</param>
        public void Debug(string message)
        {
            // Each method forwards to log4net with the message first and the exception second, the
            // reverse of this interface's order.
            this._logger.Debug(message);
        }

        /// <summary>
        /// logs an debug message
        /// </summary>
        /// <param name="exception">exception</param>
        /// <param name="message">log message</param>
        public void Debug(System.Exception exception, string message)
        {
            this._logger.Debug(message, exception);
        }

        /// <summary>
        /// logs an error message
        /// </summary>
        /// <param name="message">log message</param>
        public void Error(string message)
        {
            this._logger.Error(message);
        }

        /// <summary>
        /// logs an error message
        /// </summary>
        /// <param name="exception">exception</param>
        /// <param name="message">log message</param>
        public void Error(System.Exception exception, string message)
        {
            this._logger.Error(message, exception);
        }

        /// <summary>
        /// logs an fatal message
        /// </summary>
        /// <param name="message">log message</param>
        public void Fatal(string message)
        {
            this._logger.Fatal(message);
        }

        /// <summary>
        /// logs an fatal message
        /// </summary>
        /// <param name="exception">exception</param>
        /// <param name="message">log message</param>
        public void Fatal(System.Exception exception, string message)
        {
            this._logger.Fatal(message, exception);
        }

        /// <summary>
        /// logs an info message
        /// </summary>
        /// <param name="message">log message</param>
        public void Info(string message)
        {
            this._logger.Info(message);
        }

        /// <summary>
        /// logs an info message
        /// </summary>
        /// <param name="exception">exception</param>
        /// <param name="message">log message</param>
        public void Info(System.Exception exception, string message)
        {
            this._logger.Info(message, exception);
        }

        /// <summary>
        /// logs an trace message
        /// </summary>
        /// <param name="message">log message</param>
        public void Trace(string message)
        {
            // log4net has no Trace call on ILog, so trace messages are written at Debug level and
            // filtered with Debug.
            this._logger.Debug(message);
        }

        /// <summary>
        /// logs an trace message
        /// </summary>
        /// <param name="exception">exception</param>
        /// <param name="message">log message</param>
        public void Trace(System.Exception exception, string message)
        {
            this._logger.Debug(message, exception);
        }

        /// <summary>
        /// logs an warn message
        /// </summary>
        /// <param name="message">log message</param>
        public void Warn(string message)
        {
            this._logger.Warn(message);
        }

        /// <summary>
        /// logs an warn message
        /// </summary>
        /// <param name="exception">exception</param>
        /// <param name="message">log message</param>
        public void Warn(System.Exception exception, string message)
        {
            this._logger.Warn(message, exception);
        }
    }
}
