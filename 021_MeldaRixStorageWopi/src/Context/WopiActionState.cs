/*
 * Carries the data gathered about one WOPI request, plus a fixed record of who sent it.
 */
using System.Net.Http;
using System.Collections.Generic;

namespace MeldaRix.Storage.Wopi.Context
{
	public class WopiActionState
	{
		internal const string RequestPropertyName = "ActionState";

		public string AccessToken { get; set; }

		public bool IsPartialAccessToken { get; set; }

		public string DecryptedData { get; set; }

		public string LogId { get; set; }

		public string Id { get; set; }

		public bool IsOfficeOnlineRequest { get; set; }

		/// <summary>
		/// Set by the factory from DateTimeOffset.UtcNow.Ticks, so the units are 100-nanosecond
		/// ticks, not milliseconds.
		/// </summary>
		public long RequestStartTime { get; set; }

		public string MeldaRixCorrelationId { get; set; }

		public WopiCallerInfo CallerInfo { get; set; }

		public IDictionary<string, object> ActionInfo { get; set; }
	}

	/// <summary>
	/// Caller details fixed at construction; the properties have no setters, so the values never
	/// change afterwards.
	/// </summary>
	public class WopiCallerInfo
	{
		public WopiCallerInfo(
			string ipAddress,
			string forwardedFor,
			string referrer,
			string userAgent)
		{
			IpAddress = ipAddress;
			ForwardedFor = forwardedFor;
			Referrer = referrer;
			UserAgent = userAgent;
		}

		public string IpAddress { get; }

		public string ForwardedFor { get; }

		public string Referrer { get; }

		public string UserAgent { get; }
	}
}
