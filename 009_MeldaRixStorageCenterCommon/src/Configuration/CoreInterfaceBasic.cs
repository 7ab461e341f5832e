/*
 * Shapes the error replies: ErrorContent carries a code, a reason, an error log and a Message that
 * gives text with its language.
 */
using System.Collections.Generic;

namespace MeldaRix.StorageCenter.Common.Configuration
{
	#region Common Response Messages

	public class Message
	{
		public string lang { get; set; }
		public string value { get; set; }
	}

	public class ErrorContent
	{
		public string code { get; set; }
		public Message message { get; set; }
		public string reason { get; set; }
		public List<string> errorLog { get; set; }
	}

	#endregion // Common Response Messages


}
