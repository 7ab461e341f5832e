using System;
using System.Collections.Generic;

namespace MeldaRix.Storage.Wopi.Operations
{
	/// <summary>
	/// Logger for type T taking structured state with each message; every level has three
	/// overloads: exception with message, exception alone, and message alone.
	/// </summary>
	public interface IWopiLogger<T>
	{
		/// <summary>
		/// Writes a verbose log message.
		/// </summary>
		void LogTrace(Exception exception, IDictionary<string, object> logState, string message, params object[] args);

		/// <summary>
		/// Writes a verbose log message.
		/// </summary>
		void LogTrace(Exception exception, IDictionary<string, object> logState);

		/// <summary>
		/// Writes a verbose log message.
		/// </summary>
		void LogTrace(IDictionary<string, object> logState, string message, params object[] args);

		/// <summary>
		/// Writes a debug log message.
		/// </summary>
		void LogDebug(Exception exception, IDictionary<string, object> logState, string message, params object[] args);

		/// <summary>
		/// Writes a debug log message.
		/// </summary>
		void LogDebug(Exception exception, IDictionary<string, object> logState);

		/// <summary>
		/// Writes a debug log message.
		/// </summary>
		void LogDebug(IDictionary<string, object> logState, string message, params object[] args);

		/// <summary>
		/// Writes an informational log message.
		/// </summary>
		void LogInformation(Exception exception, IDictionary<string, object> logState, string message, params object[] args);

		/// <summary>
		/// Writes an informational log message.
		/// </summary>
		void LogInformation(Exception exception, IDictionary<string, object> logState);

		/// <summary>
		/// Writes an informational log message.
		/// </summary>
		void LogInformation(IDictionary<string, object> logState, string message, params object[] args);

		/// <summary>
		/// Writes a warning log message.
		/// </summary>
		void LogWarning(Exception exception, IDictionary<string, object> logState, string message, params object[] args);

		/// <summary>
		/// Writes a warning log message.
		/// </summary>
		void LogWarning(Exception exception, IDictionary<string, object> logState);

		/// <summary>
		/// Writes a warning log message.
		/// </summary>
		void LogWarning(IDictionary<string, object> logState, string message, params object[] args);

		/// <summary>
		/// Writes an error log message.
		/// </summary>
		void LogError(Exception exception, IDictionary<string, object> logState, string message, params object[] args);

		/// <summary>
		/// Writes an error log message.
		/// </summary>
		void LogError(Exception exception, IDictionary<string, object> logState);

		/// <summary>
		/// Writes an error log message.
		/// </summary>
		void LogError(IDictionary<string, object> logState, string message, params object[] args);

		/// <summary>
		/// Writes a critical log message.
		/// </summary>
		void LogCritical(Exception exception, IDictionary<string, object> logState, string message, params object[] args);

		/// <summary>
		/// Writes a critical log message.
		/// </summary>
		void LogCritical(Exception exception, IDictionary<string, object> logState);

		/// <summary>
		/// Writes a critical log message.
		/// </summary>
		void LogCritical(IDictionary<string, object> logState, string message, params object[] args);
	}
}
