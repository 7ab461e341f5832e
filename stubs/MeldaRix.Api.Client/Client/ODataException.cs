// Stands in for the maker's API client SDK (MeldaRix.Api.Client.Exceptions): the error an API call answers.
using System;
using System.Net;
using MeldaRix.Api.Client.Models;

namespace MeldaRix.Api.Client.Exceptions
{
    /// <summary>An API answer with an error status; Code is the HTTP status, the message the body's message.</summary>
    public class ODataException : Exception
    {
        public ODataException(HttpStatusCode code, ODataExceptionMessage message, string errorLog = null)
            : base(message?.Message ?? code.ToString())
        {
            Code = code;
            ODataExceptionMessage = message ?? new ODataExceptionMessage { Message = code.ToString() };
            ErrorLog = errorLog;
        }

        public ODataException(HttpStatusCode code, string message) : this(code, new ODataExceptionMessage { Message = message, Language = "en-US" })
        {
        }

        public HttpStatusCode Code { get; set; }

        public ODataExceptionMessage ODataExceptionMessage { get; set; }

        /// <summary>The raw error body.</summary>
        public string ErrorLog { get; set; }
    }
}

namespace MeldaRix.Api.Client.Models
{
    /// <summary>The message of an API error: its text and language.</summary>
    public class ODataExceptionMessage
    {
        public string Message { get; set; }

        public string Language { get; set; }
    }
}
