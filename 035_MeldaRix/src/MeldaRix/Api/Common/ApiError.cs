/*
 * Holds an API error code and message and turns them into a CompoundResponse with "error",
 * "errorMessage" and "errorCode" keys, plus "errorValue" when one is set. ParseSFError maps a set
 * of negative numeric codes onto ApiErrorCode values and uses the accompanying system message as
 * the fallback text. Message, when set, always takes precedence over DefaultMessage in the output.
 */
using System;
using Newtonsoft.Json;
using System.Web;
using System.Security;


namespace MeldaRix.Api.Common
{
    public class ApiError
    {
        public ApiErrorCode  Code { get; set; }
        public string DefaultMessage { get; set; }
        public string Message {get; set; }
        /// <summary>
        /// ToCR adds this under "errorValue" only when it is non-null; neither constructor sets it.
        /// </summary>
        public CompoundResponse ErrorValue { get; set; }    // this is for smartsearch, kind of horrible

        public ApiError()
        {
            Code = ApiErrorCode.SF_General;
            DefaultMessage = "An unexpected error occurred.";
        }

        public ApiError(ApiErrorCode code, string msg)
        {
            DefaultMessage = "An unexpected error occurred.";
            Code = code;
            Message = msg;
        }

        public CompoundResponse ToCR()
        {
            CompoundResponse cr = new CompoundResponse();
            cr.Add("error", true);
            // A non-null Message wins; e.g. ParseSFError(-42, "x") leaves Message null, so "x" is
            // written.
            cr.Add("errorMessage", Message ?? DefaultMessage);
            // Cast to int so the code is emitted as a number rather than an enum name.
            cr.Add("errorCode", (int)Code);
            
            if (ErrorValue != null)
            {
                cr.Add("errorValue", ErrorValue);
            }

            return cr;
        }

        public static ApiError ParseSFError(int sfCode, String sfSystemMsg)
        {
            return ApiError.ParseSFError(sfCode, sfSystemMsg, null);
        }

        public static ApiError ParseSFError(int sfCode, String sfSystemMsg, String apiErrMsg)
        {
            ApiError e = new ApiError();
            e.Code = ApiErrorCode.SF_General;
            // A null system message becomes "", so ToCR then writes an empty message instead of
            // the generic default text.
            e.DefaultMessage = sfSystemMsg ?? "";
            if (apiErrMsg != null)
                e.Message = apiErrMsg;

            // tried to get too fancy here and nested one switch statement in another, but it made the logic flow a little too convoluted; so went with a series of ifs.
            if (sfCode == -22 || sfCode == -14 || sfCode == -30 || sfCode == -31 || sfCode == -32 || sfCode == -35 || sfCode == -43)
                e.Code = ApiErrorCode.Target_NotFound;                
            else if (sfCode == -40 || sfCode == -41)
                e.Code = ApiErrorCode.Op_DeniedForApiUser;
            else if (sfCode == -42)
                e.Code = ApiErrorCode.Create_InvalidParent;
            else if (sfCode == -46)
                e.Code = ApiErrorCode.Op_DeniedForTargetOwner;
            else if (sfCode == -11 || sfCode == -10)
                e.Code = ApiErrorCode.Create_AlreadyExists;
            else if (sfCode == -73)
                e.Code = ApiErrorCode.Restore_ItemNotDeleted;
            else if (sfCode == -76)
                e.Code = ApiErrorCode.Op_InvalidParam;
            else if (sfCode == -1) // general error
                e.Code = ApiErrorCode.Op_InvalidForTarget;
            else if (sfCode == -85)
                e.Code = ApiErrorCode.Op_DeniedForAccount;

            // A code matched by none of the branches, such as -99, keeps SF_General.
            return e;
        }
    }
}
