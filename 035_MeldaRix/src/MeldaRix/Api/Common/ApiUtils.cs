using System;
using System.Web;

namespace MeldaRix.Api.Common
{
    public class ApiUtils
    {

        /// <summary>Checks the HttpContext for the given parameters by name, throwing an appropriately formed
        /// error should any of them be missing.
        /// </summary>
        /// <param name="parameterNames">Names of required parameters.</param>
        public static void RequireParams(params string[] parameterNames)
        {
            foreach (string name in parameterNames)
            {
                // An empty value counts as missing, just like an absent one.
                if (String.IsNullOrEmpty(GetFromRequestOrHeaders(name)))
                {
                    MissingParamError(name);
                }
            }
        }

        /// <summary>Attempts to retrieve the specified parameter from HttpContext. An error is thrown if the
        /// parameter is not present.
        /// </summary>
        /// <param name="paramName"></param>
        /// <param name="required"></param>
        /// <returns></returns>
        public static T RequireGet<T>(string paramName)
        {
            string paramValue = GetFromRequestOrHeaders(paramName);
            if (String.IsNullOrEmpty(paramValue))
            {
                // WriteError ends the response, so execution does not normally reach the parse
                // that follows.
                MissingParamError(paramName);
            }
            return Get<T>(paramName, paramValue);
        }

        public static string TrimParam(string param, string parameterName, bool optionalParam = false)
        {
            // Whitespace-only values are rejected unless the parameter is optional. The value is
            // still returned trimmed, and null stays null.
            if (string.IsNullOrWhiteSpace(param) && !optionalParam)
            {
                ApiHelper.WriteError("Invalid Param: '" + parameterName + "'");
            }
            return param?.Trim();
        }

        public static void MissingParamError(string paramName)
        {
            ApiHelper.WriteError(ApiErrorCode.Op_MissingParam, "Invalid request; missing '" + paramName+ "'.");
        }

        /// <summary>Attempts to retrieve the optional parameter from the HttpContext. Returns the
        /// provided default value if the parameter cannot be located.
        /// </summary>
        /// <typeparam name="type"></typeparam>
        /// <param name="paramName"></param>
        /// <param name="defaultValue"></param>
        /// <returns></returns>
        public static T GetOptional<T>(string paramName, T defaultValue)
        {
            string paramValue = GetFromRequestOrHeaders(paramName);
            if (String.IsNullOrEmpty(paramValue))
            {
                return defaultValue;
            }
            T returnVal = Get<T>(paramName, paramValue);
            // Unsupported types come back as null or default from Get, and the caller's default is
            // used in their place.
            if (returnVal == null)
            {
                return defaultValue;
            }
            return returnVal;
        }

        public static T Get<T>(string paramName)
        {
            return Get<T>(paramName, null);
        }

        private static T Get<T>(string paramName, string paramValue)
        {
            bool isValid;

            return Get<T>(paramName, paramValue, true, out isValid);
        }

        /// <summary>Attempts to extract the provided parameter from HttpContext, returning the right thing. Validates
        /// if instructed to.  If paramName is provided but paramValue is not, call
        /// GetFromRequestOrHeaders against paramName for the value; and vice versa.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="paramName"></param>
        /// <param name="paramValue"></param>
        /// <param name="enforceValidity"></param>
        /// <param name="isValid"></param>
        /// <returns></returns>
        private static T Get<T>(string paramName, string paramValue, bool enforceValidity, out bool isValid)
        {
            isValid = true;
            
            // If only a name is given, the value is looked up from the request; an explicit value
            // skips the lookup.
            if (paramValue == null && paramName != null)
            {
                paramValue = GetFromRequestOrHeaders(paramName);
            }
            if (String.IsNullOrEmpty(paramValue))
            {
                return default(T);
            }

            Type dataType = typeof(T);
            bool isNullable = false;
            if (dataType.IsGenericType && dataType.GetGenericTypeDefinition() == typeof(Nullable<>))
            {
                isNullable = true;
                // For a type like int?, the parse uses int and the result is wrapped back into the
                // nullable.
                dataType = Nullable.GetUnderlyingType(typeof(T));
            }

            if (dataType == typeof(int))
            {
                return ApiConvert<T>(GetInt(paramName, paramValue), isNullable);
            }
            else if (dataType == typeof(bool))
            {
                // The value is lowercased here, so "TRUE" and "Yes" are accepted.
                return ApiConvert<T>(GetBool(paramName, paramValue.ToLower()), isNullable);
            }
            else if (dataType == typeof(string))
            {
                return ApiConvert<T>(paramValue, isNullable);
            }
            else if (dataType.IsEnum)
            {
                T enumVal;
                bool enumIsValid = true;

                // With enforcement, an unknown enum name writes a 400 error. Without it, the
                // caller receives isValid=false together with the default value.
                if (enforceValidity) // if validity is enforced, calling methods ignore isValid
                {
                    enumVal = GetEnumEnforceValidity<T>(paramName, paramValue.ToLower());
                }
                else
                {
                    enumVal = GetEnum<T>(paramName, paramValue.ToLower(), out enumIsValid);
                    isValid = enumIsValid;
                }
                return ApiConvert<T>(enumVal, isNullable);
            }
            else if (dataType == typeof(DateTime))
            {
                return ApiConvert<T>(GetDateTime(paramName, paramValue), isNullable);
            }
            // Types that are not handled convert from null; for value types this throws in
            // ChangeType unless the type is nullable.
            return ApiConvert<T>(null, isNullable);
        }

        /// <summary>Attempts to interpret provide paramValue as an bool. Writes the appropriate error if unable.
        /// </summary>
        /// <param name="paramName">Name of parameter to return in error.</param>
        /// <param name="paramValue">Paramvalue to interpret as a boolean.</param>
        /// <returns></returns>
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

            // Failed...
            ApiHelper.WriteError(ApiErrorCode.Op_InvalidParam, "Invalid request; parameter '" + paramName + "' must be true or false.");
            return false;
        }

        private static DateTime GetDateTime(string paramName, string paramValue)
        {
            DateTime parsedDate = DateTime.MinValue;
            // TryParse uses the server's current culture, so a value like "03/04/2020" may be read
            // as either day-first or month-first.
            if (!DateTime.TryParse(paramValue, out parsedDate))
            {
                ApiHelper.WriteError(ApiErrorCode.Op_InvalidParam, "Invalid request; parameter '" + paramName + "' must be a valid date string.");
            }
            return parsedDate;
        }

        /// <summary>Attempts to interpret provided paramValue as an integer. Writes the appropriate error if unable.
        /// </summary>
        /// <param name="paramName">Name of parameter to return in error.</param>
        /// <param name="paramValue">Paramvalue to interpret as an integer.</param>
        /// <returns></returns>
        private static int GetInt(string paramName, string paramValue)
        {
            int intValue;
            if (!int.TryParse(paramValue, out intValue))
            {
                ApiHelper.WriteError(ApiErrorCode.Op_InvalidParam, "Invalid request; parameter '" + paramName + "' must be an integer value.");
            }
            return intValue;
        }

        /// <summary>Attempts to interpret provided paramValue as a String in an enum. Writes the appropriate error if unable.
        /// </summary>
        /// <param name="paramName">Name of parameter to return in error.</param>
        /// <param name="paramValue">Paramvalue to interpret as a String.</param>
        /// <param name="isValid">True if the string is a valid member of the provided enum.</param>
        /// <returns></returns>
        private static T GetEnum<T>(string paramName, string paramValue, out bool isValid)
        {
            isValid = false;
            T result = default(T); // enums may have values of -1 if they are bad... 
            Type enumType = typeof(T);

            if (enumType.IsEnum && paramValue != null)
            {
                try
                {
                    result = (T)Enum.Parse(enumType, paramValue, true);
                    // Enum.Parse also accepts numeric strings, such as "99"; IsDefined rejects
                    // those that map to no member.
                    if (Enum.IsDefined(enumType, result))
                        isValid = true;
                }
                catch { }
            }

            return result;
        }

        private static T GetEnumEnforceValidity<T>(string paramName, string paramValue)
        {
            bool isValid = false;
            T val = GetEnum<T>(paramName, paramValue, out isValid);

            if (!isValid)
            {
                ApiHelper.WriteError(ApiErrorCode.Op_InvalidParam, "Invalid request; parameter '" + paramName + "' must be a pre-enumerated value.");
            }

            return val;
        }

        /// <summary>Converts the provided value to the type specified or returns default based on the type of <T>
        /// if value is null.
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        private static T ApiConvert<T>(object value, bool isNullable)
        {           
            Type dataType = typeof(T);
            
            if (isNullable)
            {
                Type valueType = Nullable.GetUnderlyingType(dataType);
                if (value == null)
                {
                    return default(T);
                }
                // ChangeType returns a boxed value of the underlying type, which then unboxes into
                // T?.
                return (T)Convert.ChangeType(value, valueType);
            }
            return (T)Convert.ChangeType(value, dataType);
        }

        /// <summary>Retrieves the requested parameter from HttpContext.Current, with Headers taking precedence
        /// over other values.
        /// </summary>
        /// <param name="paramName"></param>
        /// <returns></returns>
        public static string GetFromRequestOrHeaders(string paramName)
        {
            try
            {
                // headers take precedence
                if (HttpContext.Current.Request.Headers[paramName] != null && !String.IsNullOrEmpty(HttpContext.Current.Request.Headers[paramName].ToString()))
                {
                    return HttpUtility.UrlDecode(HttpContext.Current.Request.Headers[paramName]);
                }
                else if (HttpContext.Current.Request[paramName] != null)
                {
                    return HttpContext.Current.Request[paramName];
                }
                else return String.Empty;
            }
            catch 
            { }

            return String.Empty;
        }

    }
}
