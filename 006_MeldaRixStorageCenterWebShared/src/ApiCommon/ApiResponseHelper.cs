/*
 * Wraps ApiHelper's rendering for callers. Each method reads the output format of the current
 * request, sets the current response's content type to match, and renders a success or error body
 * in that format. The HttpResponseMessage variants put the body in UTF-8 StringContent, while the
 * Str variants return the body string alone.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;

namespace MeldaRix.StorageCenter.Web.Shared.ApiCommon
{
    public static class ApiResponseHelper
    {
        public static HttpResponseMessage GetSuccessResponse(string message)
        {
            var outputFormat = ApiHelper.GetOutputFormat();
            ApiHelper.WriteContentType(outputFormat);

            // No status code is set, so the message keeps HttpResponseMessage's default of 200 OK,
            // the error responses included. The content type from WriteContentType is set on the
            // current response, not on this message.
            return new HttpResponseMessage
            {
                Content = new StringContent(ApiHelper.ConvertSuccess(outputFormat, message), Encoding.UTF8)
            };
        }

        public static HttpResponseMessage GetSuccessCompoundResponse(string structureName, IEnumerable<CompoundResponse> values)
        {
            var outputFormat = ApiHelper.GetOutputFormat();
            ApiHelper.WriteContentType(outputFormat);

            return new HttpResponseMessage
            {
                Content = new StringContent(ApiHelper.ConvertSuccessCompoundArray(outputFormat, structureName, values.ToArray()), Encoding.UTF8)
            };
        }

        public static HttpResponseMessage GetSuccessCompoundResponse(CompoundResponse value)
        {
            var outputFormat = ApiHelper.GetOutputFormat();
            ApiHelper.WriteContentType(outputFormat);

            return new HttpResponseMessage
            {
                Content = new StringContent(ApiHelper.ConvertSuccessMulti(outputFormat, value.ToArray()), Encoding.UTF8)
            };
        }

        public static HttpResponseMessage GetErrorResponse(string errorMessage, ApiErrorCode errorCode = ApiErrorCode.SF_General)
        {
            // Unlike ApiHelper.WriteError, this returns the error body instead of throwing.
            var apiError = new ApiError(errorCode, errorMessage);
            var outputFormat = ApiHelper.GetOutputFormat();
            ApiHelper.WriteContentType(outputFormat);

            return new HttpResponseMessage
            {
                Content = new StringContent(ApiHelper.ConvertError(outputFormat, apiError), Encoding.UTF8)
            };
        }

        public static string GetSuccessResponseStr(string message)
        {
            var outputFormat = ApiHelper.GetOutputFormat();
            ApiHelper.WriteContentType(outputFormat);

            return ApiHelper.ConvertSuccess(outputFormat, message);
        }

        public static string GetSuccessCompoundResponseStr(string structureName, IEnumerable<CompoundResponse> values)
        {
            var outputFormat = ApiHelper.GetOutputFormat();
            ApiHelper.WriteContentType(outputFormat);

            return ApiHelper.ConvertSuccessCompoundArray(outputFormat, structureName, values.ToArray());
        }

        public static string GetErrorResponseStr(string errorMessage, ApiErrorCode errorCode = ApiErrorCode.SF_General)
        {
            var apiError = new ApiError(errorCode, errorMessage);
            var outputFormat = ApiHelper.GetOutputFormat();
            ApiHelper.WriteContentType(outputFormat);

            return ApiHelper.ConvertError(outputFormat, apiError);
        }
    }
}
