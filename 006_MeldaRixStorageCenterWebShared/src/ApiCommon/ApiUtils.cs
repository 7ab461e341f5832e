/*
 * Reads and validates request parameters. GetFromRequestOrHeaders looks a name up in the request
 * headers first and the request parameters second; RequireParams and GetOptional build on it, and
 * Get<T> converts the text to int, bool, string, an enum, DateTime or their nullable forms. Every
 * validation failure goes through ApiHelper.WriteError, which throws ApiHelperException, so a
 * missing or malformed parameter ends the calling action at once instead of yielding a value.
 */
using System;
using System.Web;
using MeldaRix.StorageCenter.Web.Shared.HttpContextUtils;

namespace MeldaRix.StorageCenter.Web.Shared.ApiCommon
{
    public class ApiUtils
    {
        private static readonly IHttpContextWrapper _httpContext = new HttpContextWrapper();

        /// <summary>
        /// Checks names in order and stops at the first missing or empty one, because
        /// MissingParamError throws; e.g. RequireParams("id", "name") with only name present
        /// reports 'id'.
        /// </summary>
        public static void RequireParams(params string[] parameterNames)
        {
            foreach (string parameterName in parameterNames)
            {
                if (string.IsNullOrEmpty(GetFromRequestOrHeaders(parameterName)))
                {
                    MissingParamError(parameterName);
                }
            }
        }

        /// <summary>
        /// For a required param, null, empty or whitespace-only input throws through WriteError.
        /// Otherwise the value comes back trimmed, e.g. "  abc " gives "abc", and an optional null
        /// stays null.
        /// </summary>
        public static string TrimParam(string param, string parameterName, bool optionalParam = false)
        {
            if (string.IsNullOrWhiteSpace(param) && !optionalParam)
            {
                ApiHelper.WriteError("Invalid Param: '" + parameterName + "'");
            }

            return param?.Trim();
        }

        public static void MissingParamError(string paramName)
        {
            ApiHelper.WriteError(ApiErrorCode.Op_MissingParam, "Invalid request; missing '" + paramName + "'.");
        }

        /// <summary>
        /// Empty and absent parameters both yield defaultValue, but a present and malformed value
        /// throws, because Get validates strictly.
        /// </summary>
        public static T GetOptional<T>(string paramName, T defaultValue)
        {
            string paramValue = GetFromRequestOrHeaders(paramName);
            if (String.IsNullOrEmpty(paramValue))
            {
                return defaultValue;
            }
            else
            {
                T res = Get<T>(paramName, paramValue);
                // A null result from conversion is replaced by defaultValue.
                return res == null ? defaultValue : res;
            }
        }

        private static T Get<T>(string paramName, string paramValue)
        {
            bool unused;
            return Get<T>(paramName, paramValue, true, out unused);
        }

        /// <summary>
        /// Returns default(T) for a missing value. When enforceValidity is false, a bad enum sets
        /// isValid to false instead of throwing, while bad ints, bools and dates throw either way.
        /// </summary>
        private static T Get<T>(string paramName, string paramValue, bool enforceValidity, out bool isValid)
        {
            isValid = true;
            if (paramValue == null && paramName != null)
                paramValue = GetFromRequestOrHeaders(paramName);
            if (string.IsNullOrEmpty(paramValue))
            {
                return default(T);
            }

            Type type = typeof(T);
            bool isNullable = false;
            // For int? and similar types, conversion works on the underlying type and ApiConvert
            // wraps the result back.
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Nullable<>))
            {
                isNullable = true;
                type = Nullable.GetUnderlyingType(typeof(T));
            }

            if (type == typeof(int))
            {
                return ApiConvert<T>(GetInt(paramName, paramValue), isNullable);
            }
            else if (type == typeof(bool))
            {
                // Bools and enums are lowercased first, so "TRUE" and "Yes" are accepted.
                return ApiConvert<T>(GetBool(paramName, paramValue.ToLower()), isNullable);
            }
            else if (type == typeof(string))
            {
                return ApiConvert<T>(paramValue, isNullable);
            }
            else if (type.IsEnum)
            {
                T enumResult;
                bool isthisValid = true;
                if (enforceValidity)
                    enumResult = GetEnumEnforceValidity<T>(paramName, paramValue.ToLower());
                else
                {
                    enumResult = GetEnum<T>(paramName, paramValue.ToLower(), out isthisValid);
                    isValid = isthisValid;
                }
                return ApiConvert<T>(enumResult, isNullable);
            }
            else if (type == typeof(DateTime))
            {
                return ApiConvert<T>(GetDateTime(paramName, paramValue), isNullable);
            }
            else
            {
                // Types outside this list convert null, which for a reference type T gives null
                // and lets GetOptional return its default.
                return ApiConvert<T>(null, isNullable);
            }
        }

        /// <summary>
        /// Accepts exactly "1", "true", "yes" and "0", "false", "no" after lowercasing; anything
        /// else throws through WriteError.
        /// </summary>
        private static bool GetBool(string paramName, string paramValue)
        {
            if (paramValue == "1" || paramValue == "true" || paramValue == "yes")
            {
                return true;
            }

            if (paramValue == "0" || paramValue == "false" || paramValue == "no")
            {
                return false;
            }

            ApiHelper.WriteError(ApiErrorCode.Op_InvalidParam, "Invalid request; parameter '" + paramName + "' must be true or false.");
            // Only satisfies the compiler, because WriteError has already thrown.
            return false;
        }

        private static DateTime GetDateTime(string paramName, string paramValue)
        {
            DateTime value = DateTime.MinValue;
            // TryParse uses the current culture, so the accepted date formats depend on the
            // server's settings.
            if (!DateTime.TryParse(paramValue, out value))
            {
                ApiHelper.WriteError(ApiErrorCode.Op_InvalidParam, "Invalid request; parameter '" + paramName + "' must be a valid date string.");
            }
            return value;
        }

        private static int GetInt(string paramName, string paramValue)
        {
            int value;
            // Overflowing input such as "3000000000" fails TryParse like any non-integer and is
            // reported the same way.
            if (!int.TryParse(paramValue, out value))
            {
                ApiHelper.WriteError(ApiErrorCode.Op_InvalidParam, "Invalid request; parameter '" + paramName + "' must be an integer value.");
            }
            return value;
        }

        private static T GetEnum<T>(string paramName, string paramValue, out bool isValid)
        {
            isValid = false;
            T returnValue = default(T);
            Type type = typeof(T);
            if (type.IsEnum && paramValue != null)
            {
                try
                {
                    // Enum.Parse also accepts numbers and comma lists, so "99" or "a,b" can parse
                    // without naming a single member; the IsDefined check then leaves isValid
                    // false.
                    returnValue = (T)Enum.Parse(type, paramValue, true);
                    // Is Valid Enum?
                    if (Enum.IsDefined(type, returnValue))
                    {
                        isValid = true;
                    }
                }
                catch { }
            }
            // A parse failure is swallowed, which leaves default(T) with isValid false.
            return returnValue;
        }

        private static T GetEnumEnforceValidity<T>(string paramName, string paramValue)
        {
            bool isValid = false;
            T returnValue = GetEnum<T>(paramName, paramValue, out isValid);
            if (!isValid)
            {
                ApiHelper.WriteError(ApiErrorCode.Op_InvalidParam, "Invalid request; parameter '" + paramName + "' must be a pre-enumerated value.");
            }
            return returnValue;
        }

        private static T ApiConvert<T>(object value, bool isNullable)
        {
            Type type = typeof(T);
            if (isNullable)
            {
                Type undertype = Nullable.GetUnderlyingType(type);
                if (value == null)
                    return default(T);
                // ChangeType returns the underlying value boxed, and unboxing it as the Nullable T
                // is allowed, e.g. a boxed int 5 becomes int? 5.
                return (T)Convert.ChangeType(value, undertype);
            }
            else
            {
                return (T)Convert.ChangeType(value, type);
            }
        }

        /// <summary>
        /// Headers win over request parameters and are URL-decoded, e.g. a header "a%20b" gives "a
        /// b". A missing value gives an empty string, never null, and any exception while reading
        /// also gives an empty string, so an unavailable context looks like an absent parameter.
        /// </summary>
        public static string GetFromRequestOrHeaders(string paramName)
        {
            try
            {
                string headerValue = _httpContext.Request.Headers[paramName];
                if (!string.IsNullOrEmpty(headerValue))
                {
                    return HttpUtility.UrlDecode(headerValue);
                }

                return _httpContext.Request[paramName] ?? string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }
    }
}
