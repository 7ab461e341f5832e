/*
 * Holds one API error (a code, an optional message and an optional nested value) and turns it into
 * a CompoundResponse that ApiHelper renders in the requested format; both shorter constructors use
 * SF_General as the code.
 */
namespace MeldaRix.StorageCenter.Web.Shared.ApiCommon
{
    public class ApiError
    {
        public ApiError() : this(ApiErrorCode.SF_General, null) { }
        public ApiError(string msg) : this(ApiErrorCode.SF_General, msg) { }

        public ApiError(ApiErrorCode code, string msg)
        {
            Code = code;
            Message = msg;
        }

        public string DefaultMessage { get; set; } = "An unexpected error occurred.";
        public ApiErrorCode Code { get; set; }
        public string Message { get; set; }
        public CompoundResponse ErrorValue { get; set; }

        public CompoundResponse ToCR()
        {
            CompoundResponse returnCR = new CompoundResponse();
            returnCR.Add("error", true);
            returnCR.Add("errorMessage", Message ?? DefaultMessage);
            // The code is written as its integer value, and errorValue is added only when set, so
            // a plain error has exactly three entries.
            returnCR.Add("errorCode", (int)Code);
            if (ErrorValue != null)
                returnCR.Add("errorValue", ErrorValue);
            return returnCR;
        }
    }
}
