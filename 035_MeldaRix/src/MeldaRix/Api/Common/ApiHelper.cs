using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Web;
using System.Xml;
using Newtonsoft.Json;
using System.IO;
using System.Security;
using System.Configuration;
using System.Text.RegularExpressions;

namespace MeldaRix.Api.Common
{
    public class ApiHelper
    {
        private const string JsonPDisabledMessage = "JSONP support is disabled.";
        private const string JsonPInvalidCallbackMessage = "Invalid JSONP callback name.";

        /// <summary>
        /// Allows only dotted identifiers such as "a.b_c$1"; brackets, parentheses and quotes are
        /// rejected, so the callback cannot inject script. \z is used instead of $ so that a
        /// trailing newline does not match.
        /// </summary>
        private static readonly Regex JsonPCallbackPattern =
            new Regex(@"^[A-Za-z_$][A-Za-z0-9_$]*(\.[A-Za-z_$][A-Za-z0-9_$]*)*\z", RegexOptions.CultureInvariant);

        private ApiHelper() { }

        private static bool EnableJsonP
        {
            get
            {
                return IsJsonPEnabled(ConfigurationManager.AppSettings["EnableJsonP"]);
            }
        }

        /// <summary>JsonP must be explicitly enabled in configuration to run.</summary>
        internal static bool IsJsonPEnabled(string configuredValue)
        {
            bool isEnabled;
            // A missing value, an unparsable value or "false" all leave JSONP off; only a value
            // that parses as true enables it.
            return bool.TryParse(configuredValue, out isEnabled) && isEnabled;
        }

        private static string JsonPDisabledResponse()
        {
            HttpResponse response = HttpContext.Current.Response;
            response.StatusCode = 400;
            // Stops IIS from replacing the 400 body with its own error page.
            response.TrySkipIisCustomErrors = true;
            response.ContentType = "text/plain";
            return JsonPDisabledMessage;
        }

        private static void WriteJsonPDisabledResponse()
        {
            HttpResponse response = HttpContext.Current.Response;
            response.Clear();
            response.Write(JsonPDisabledResponse());
            // Clean-up logic is obviated by Response.End.
            response.End();
        }
        /// <summary>Retrieves requested <code>OutputFormat</code> from <code>HttpContext</code>. Defaults to
        /// <code>OutputFormat.Text</code> if not specified.
        /// </summary>
        /// <returns></returns>
        private static OutputFormat GetOutputFormat()
        {
            // A format stored in Items takes precedence over the query or form value. Matching is
            // case-insensitive, and unknown values fall back to Text.
            string fmt = HttpContext.Current.Items["fmt"] != null ? HttpContext.Current.Items["fmt"].ToString() : HttpContext.Current.Request["fmt"];
            if (fmt == null)
            {
                return OutputFormat.Text;
            }
            else if (fmt.ToLower() == "json")
            {
                // set it as json
                return OutputFormat.Json;
            }
            else if (fmt.ToLower() == "jsonp")
            {
                return OutputFormat.JsonP;
            }
            else if (fmt.ToLower() == "xml")
            {
                return OutputFormat.Xml;
            }
            else return OutputFormat.Text;
        }
    
        /// <summary>Sets the Response's <code>ContentType</code>.
        /// </summary>
        /// <param name="fmt"></param>
        public static void WriteContentType(OutputFormat fmt)
        {
            switch (fmt)
            {
                case OutputFormat.Json:
                // JSONP output is labelled application/json here, even though its body is a
                // function call.
                case OutputFormat.JsonP:
                    HttpContext.Current.Response.ContentType = "application/json";
                    break;
                case OutputFormat.Xml:
                    HttpContext.Current.Response.ContentType = "application/xml";
                    break;
                default:
                    HttpContext.Current.Response.ContentType = "text/plain";
                    break;
            }
        }
        public static string WrapJsonP(string jsonData)
        {
            if (!EnableJsonP)
            {
                return JsonPDisabledResponse();
            }
            return WrapJsonPEnabled(jsonData);
        }

        internal static string ConvertJsonP(Func<string> jsonFactory, bool enableJsonP)
        {
            if (!enableJsonP)
            {
                return JsonPDisabledResponse();
            }
            return WrapJsonPEnabled(jsonFactory());
        }

        private static string WrapJsonPEnabled(string jsonData)
        {
            string jscallback = HttpContext.Current.Request["jsonp_callback"];
            // When no callback name is given, the default name "callback" is used.
            if (jscallback == null) jscallback = "callback";
            if (!JsonPCallbackPattern.IsMatch(jscallback))
            {
                HttpResponse response = HttpContext.Current.Response;
                response.StatusCode = 400;
                response.TrySkipIisCustomErrors = true;
                response.ContentType = "text/plain";
                return JsonPInvalidCallbackMessage;
            }
            // For example, callback "cb" with data {"a":1} gives cb({"a":1});.
            return String.Format("{0}({1});", jscallback, jsonData);
        }

        /// <summary>Writes a success based on the requested <code>OutputFormat</code>.
        /// </summary>
        /// <param name="value">The string value to return as a success.</param>
        public static void WriteSuccess(object value)
        {
            OutputFormat fmt = GetOutputFormat();
            // The check runs before Clear, so a disabled-JSONP request gets only the 400 text and
            // no partial payload.
            if (fmt == OutputFormat.JsonP && !EnableJsonP)
            {
                WriteJsonPDisabledResponse();
                return;
            }
            HttpContext.Current.Response.Clear();
            WriteContentType(fmt);
            HttpContext.Current.Response.Write(ConvertSuccess(fmt, value));
            HttpContext.Current.Response.End();
        }

        /// <summary>Writes smultiple name value pairs as a success based on the requested <code>OutputFormat</code>.
        /// </summary>
        /// <param name="nameValuePairs">Each odd-numbered parameter is taken as a name, and the following parameter is its associate value.</param>
        public static void WriteSuccessMulti(params object[] nameValuePairs)
        {
            OutputFormat fmt = GetOutputFormat();
            if (fmt == OutputFormat.JsonP && !EnableJsonP)
            {
                WriteJsonPDisabledResponse();
                return;
            }
            HttpContext.Current.Response.Clear();
            WriteContentType(fmt);
            HttpContext.Current.Response.Write(ConvertSuccessMulti(fmt, nameValuePairs));
            HttpContext.Current.Response.End();
        }

        /// <summary>Writes a CompoundResponse as a success based on the requested <code>OutputFormat</code>.
        /// </summary>
        /// <param name="value">CompoundResponse to write as a success.</param>
        public static void WriteSuccessCompound(CompoundResponse value)
        {
            // A key that has a packed structure name, such as "items{item", is passed through
            // unchanged; each converter splits it apart.
            WriteSuccessMulti(value.ToArray());
        }

        /// <summary>Writes an array of CompoundResponses as a success based on the requested <code>OutputFormat</code>.
        /// </summary>
        /// <param name="structureName">Name of each generated structure.</param>
        /// <param name="values">Values to include.</param>
        public static void WriteSuccessCompoundArray(string structureName, params CompoundResponse[] values)
        {
            OutputFormat fmt = GetOutputFormat();
            if (fmt == OutputFormat.JsonP && !EnableJsonP)
            {
                WriteJsonPDisabledResponse();
                return;
            }
            HttpContext.Current.Response.Clear();
            WriteContentType(fmt);
            HttpContext.Current.Response.Write(ConvertSuccessCompoundArray(fmt, structureName, values));
            HttpContext.Current.Response.End();
        }

        /// <summary>Writes an error based on the requested <code>OutputFormat</code>.
        /// </summary>
        /// <param name="errorMessage">The message to display on error.</param>

        public static void WriteError(string errorMessage)
        {
            ApiError err = new ApiError();
            err.Message = errorMessage;              
            WriteError(err);
        }

        public static void WriteError(ApiErrorCode code, string message)
        {
            ApiError err = new ApiError(code, message);
            WriteError(err);
        }

        /// <summary>Writes an error based on the requested <code>OutputFormat</code>.
        /// </summary>
        /// <param name="errorMessage">The message to display on error.</param>
        public static void WriteError(ApiError error)
        {
            OutputFormat fmt = GetOutputFormat();
            if (fmt == OutputFormat.JsonP && !EnableJsonP)
            {
                WriteJsonPDisabledResponse();
                return;
            }
            HttpContext.Current.Response.Clear();
            WriteContentType(fmt);
            HttpContext.Current.Response.Write(ConvertError(fmt, error));
            HttpContext.Current.Response.End();
        }

        /// <summary>Converts the given success to the specified <code>OutputFormat</code>.
        /// </summary>
        /// <param name="fmt">Which <code>OutputFormat</code> should be returned.</param>
        /// <param name="value">The string value to return as a success.</param>
        public static string ConvertSuccess(OutputFormat fmt, object value)
        {
            switch (fmt)
            {
                case OutputFormat.Text:
                    return TextEscape(value);
                case OutputFormat.Json:
                    return ConvertSuccessSingleToJson(value);
                case OutputFormat.JsonP:
                    // EnableJsonP is read again here, so direct callers of Convert* also get the
                    // 400 response when JSONP is disabled.
                    return ConvertJsonP(() => ConvertSuccessSingleToJson(value), EnableJsonP);
                case OutputFormat.Xml:
                    return ConvertSuccessSingleToXml(value);
                default:
                    ApiError err = new ApiError(ApiErrorCode.Op_InvalidParam, "Invalid output format");                    
                    return ConvertError(OutputFormat.Text, err);
            }
        }

        /// <summary>Converts the given error to the specified <code>OutputFormat</code>.
        /// </summary>
        /// <param name="fmt">Which <code>OutputFormat</code> should be returned.</param>
        /// <param name="errorMessage">The message to display on error.</param>
        public static string ConvertError(OutputFormat fmt, ApiError err)
        {
            switch (fmt)
            {
                case OutputFormat.Text:
                    // The text format ignores the error code; only the message is sent.
                    return "ERROR: " + (err.Message ?? err.DefaultMessage);
                case OutputFormat.Json:
                    return ConvertErrorToJson(err);
                case OutputFormat.JsonP:
                    return ConvertJsonP(() => ConvertErrorToJson(err), EnableJsonP);                    
                case OutputFormat.Xml:
                    StringBuilder sb = new StringBuilder();
                    // XML errors reuse ToCR, so they carry errorCode and errorValue, unlike
                    // ConvertErrorToXml.
                    _ConvertCompoundToXml(sb, "MeldaRixResponse", err.ToCR());
                    return sb.ToString();
                default:                    
                    // Renders as Text to avoid recursing into an unsupported format.
                    err = new ApiError(ApiErrorCode.Op_InvalidParam, "Invalid output format");
                    return ConvertError(OutputFormat.Text, err);
            }
        }

        /// <summary>Converts the given name value pairs to the specified <code>OutputFormat</code>.
        /// </summary>
        /// <param name="fmt">Which <code>OutputFormat</code> should be returned.</param>
        /// <param name="nameValuePairs">Each odd-numbered parameter is taken as a name, and the following parameter is its associate value.</param>
        public static string ConvertSuccessMulti(OutputFormat fmt, params object[] nameValuePairs)
        {
            switch (fmt)
            {
                case OutputFormat.Text:
                    return ApiHelper.ConvertSuccessMultiToText(nameValuePairs);
                case OutputFormat.Json:
                    return ConvertSuccessMultiToJson(nameValuePairs);
                case OutputFormat.JsonP:
                    return ConvertJsonP(() => ConvertSuccessMultiToJson(nameValuePairs), EnableJsonP);
                case OutputFormat.Xml:
                    return ConvertSuccessMultiToXml(nameValuePairs);
                default:
                    ApiError err = new ApiError(ApiErrorCode.Op_InvalidParam, "Invalid output format");
                    return ConvertError(OutputFormat.Text, err);
            }
        }

        /// <summary>Converts the given CompoundResponse to the specified <code>OutputFormat</code>.
        /// </summary>
        /// <param name="fmt">Which <code>OutputFormat</code> should be returned.</param>
        /// <param name="CompoundResponse">Instance of CompoundResponse to convert</param>
        public static string ConvertSuccessCompound(OutputFormat fmt, CompoundResponse value)
        {
            return ConvertSuccessMulti(fmt, value.ToArray());           
        }

        /// <summary>Converts the given array of CompoundResponses to a structured return value. Useful for searches.
        /// </summary>
        /// <param name="fmt">Which <code>OutputFormat</code> should be returned.</param>
        /// <param name="structureName">Name of each generated structure.</param>
        /// <param name="values">Values to include.</param>
        public static string ConvertSuccessCompoundArray(OutputFormat fmt, string structureName, CompoundResponse[] values)
        {
            switch (fmt)
            {
                case OutputFormat.Text:
                    return ConvertSuccessCompoundArrayToText(values);
                case OutputFormat.Json:
                    return ConvertSuccessCompoundArrayToJson(values);
                case OutputFormat.JsonP:
                    return ConvertJsonP(() => ConvertSuccessCompoundArrayToJson(values), EnableJsonP);
                case OutputFormat.Xml:
                    return ConvertSuccessCompoundArrayToXml(structureName, values);
                default:
                    ApiError err = new ApiError(ApiErrorCode.Op_InvalidParam, "Invalid output format");
                    return ConvertError(OutputFormat.Text, err);
            }
        }

        /// <summary>Converts any value to its text representation, escaping any characters that might disturb our parsing protocol.
        /// </summary>
        /// <param name="value">Item to convert to text representation.</param>
        /// <returns>Escaped string value.</returns>
        public static string TextEscape(object value)
        {
            // Dates use the compact yyyyMMddHHmmss form, for example 20240102030405. Compound
            // values render as empty strings because text output is flat.
            if (value is DateTime)
            {
                return DateToString((DateTime)value);
            }

            else if (value == null || value is IEnumerable<CompoundResponse> || value is CompoundResponse)
                return "";

            else
                return value.ToString()
                    .Replace("{", "{lbrace}")
                    .Replace("|", "{bar}")
                    .Replace("~", "{tilde}");
        }  

        /// <summary>Converts the given name value pairs to the text representation.
        /// </summary>
        /// <param name="nameValuePairs">Each odd-numbered parameter is taken as a name, and the following parameter is its associate value.</param>
        /// <returns>String representation.</returns>
        public static string ConvertSuccessMultiToText(params object[] nameValuePairs)
        {
            StringBuilder sb = new StringBuilder();
            // Names are dropped and only the values are written, joined by '|'. Order is the only
            // key, so callers must keep a fixed order. An odd-length array throws IndexOutOfRange.
            for (int i = 0; i < nameValuePairs.Length; )
            {
                string[] keyParts = ((string)nameValuePairs[i++]).Split('{');
                string key;
                if (keyParts.Length > 1)
                    key = keyParts[0];
                else key = null;
                object value = nameValuePairs[i++];

                sb.Append(TextEscape(value));
                if (i < nameValuePairs.Length)
                    sb.Append('|');      // we can't use any of these chars because they appear in http form encoding and it'll kill activex parsing
            }

            return sb.ToString();
        }

        public static string DateToString (System.DateTime value)
        {
            try
            {
                return value.ToString("yyyyMMddHHmmss");
            }
            catch
            {
                return "";
            }
        }

        /// <summary>Converts the given array of CompoundResponses to a structured text return value. Useful for searches.
        /// </summary>
        /// <param name="values">Values to include.</param>
        public static string ConvertSuccessCompoundArrayToText(CompoundResponse[] values)
        {
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < values.Length; )
            {
                sb.Append(ConvertSuccessMultiToText(values[i++].ToArray()));
                // Records are separated by '~' with no trailing separator; an empty array yields
                // an empty string.
                if (i < values.Length)
                    sb.Append("~");     // we can't use ^ because it appears in existing data
            }
            return sb.ToString();
        }

        /// <summary>Converts the given value to the JSON representation.
        /// </summary>
        /// <param name="value">Value to convert.</param>
        /// <returns>String JSON representation.</returns>
        public static string ConvertSuccessSingleToJson(object value)
        {
            StringBuilder sb = new StringBuilder();
            JsonTextWriter json = new JsonTextWriter(new StringWriter(sb));
            json.WriteStartObject();
            json.WritePropertyName("error");
            json.WriteValue(false);
            json.WritePropertyName("value");
            // Every JSON success response has the same envelope: {"error":false,"value":...}.
            WriteOneJson(json, value);
            json.WriteEndObject();
            return sb.ToString();
        }

        /// <summary>Converts the given errorMessage to JSON representation.
        /// </summary>
        /// <param name="errorMessage">Message to convert.</param>
        /// <returns>String JSON representation.</returns>
        public static string ConvertErrorToJson(string errorMessage)
        {
            StringBuilder sb = new StringBuilder();
            JsonTextWriter json = new JsonTextWriter(new StringWriter(sb));
            json.WriteStartObject();
            json.WritePropertyName("error");
            json.WriteValue(true);
            json.WritePropertyName("errorMessage");
            json.WriteValue(errorMessage);
            json.WriteEndObject();
            return sb.ToString();
        }

        private static string ConvertErrorToJson(ApiError error)
        {
            StringBuilder sb = new StringBuilder();
            JsonTextWriter json = new JsonTextWriter(new StringWriter(sb));
            _ConvertCompoundToJson(json, error.ToCR());
            return sb.ToString();
        }


        public static string ConvertStandaloneCRToJson(CompoundResponse value)
        {
            StringBuilder sb = new StringBuilder();
            JsonTextWriter json = new JsonTextWriter(new StringWriter(sb));
            WriteOneJson(json, value);
            return sb.ToString();
        }

        /// <summary>Converts the given name/value pair to the JSON representation.
        /// </summary>
        /// <param name="nameValuePairs">Names and corresponding values to convert.</param>
        /// <returns>String JSON representation.</returns>
        public static string ConvertSuccessMultiToJson(params object[] nameValuePairs)
        {
            StringBuilder sb = new StringBuilder();
            JsonWriter json = new JsonTextWriter(new StringWriter(sb));
            json.WriteStartObject();
            json.WritePropertyName("error");
            json.WriteValue(false);
            json.WritePropertyName("value");
            json.WriteStartObject();
            for (int i = 0; i < nameValuePairs.Length; )
            {
                string key = (string)nameValuePairs[i++];
                // Strips the packed structure name, so for example "files{file" becomes "files";
                // the structure name matters only in XML.
                string[] keyParts = key.Split('{');
                if (keyParts.Length > 1)
                    key = keyParts[0];
                object value = nameValuePairs[i++];
                json.WritePropertyName(key);
                WriteOneJson(json, value);
            }
            json.WriteEndObject();
            json.WriteEndObject();
            return sb.ToString();
        }

        /// <summary>Converts the given array of CompoundResponses to JSON representation. Useful for searches.
        /// </summary>
        /// <param name="values">Values to include.</param>
        public static string ConvertSuccessCompoundArrayToJson(CompoundResponse[] values)
        {
            StringBuilder sb = new StringBuilder();
            JsonWriter json = new JsonTextWriter(new StringWriter(sb));
            json.WriteStartObject();
            json.WritePropertyName("error");
            json.WriteValue(false);
            json.WritePropertyName("value");
            json.WriteStartArray();
            for (int i = 0; i < values.Length; i++)
            {
                _ConvertCompoundToJson(json, values[i]);
            }
            json.WriteEndArray();
            json.WriteEndObject();
            return sb.ToString();
        }

        private static void _ConvertCompoundToJson(JsonWriter json, CompoundResponse cr)
        {
            json.WriteStartObject();
            object[] items = cr.ToArray();
            for (int i = 0; i < items.Length; )
            {
                string key = (string)items[i++];
                string[] keyParts = key.Split('{');
                if (keyParts.Length > 1)
                    key = keyParts[0];
                object value = items[i++];
                json.WritePropertyName(key);
                WriteOneJson(json, value);
            }
            json.WriteEndObject();
        }

        private static void WriteOneJson(JsonWriter json, object value)
        {
            if (value == null)
            {
                // Null is written as a JSON null.
                json.WriteValue((string)null);
                return;
            }
            if (value is int || value is Int16 || value is byte)
            {
                // Short and byte values are widened so that all small integers serialise the same
                // way.
                json.WriteValue(Convert.ToInt32(value));
            }
            else if (value is string)
                json.WriteValue((string)value);
            else if (value is bool)
                json.WriteValue((bool)value);
            // I don't like that this says that decimals are lossy but whatever...
            else if (value is double || value is float)
                json.WriteValue(Convert.ToDouble(value));
            else if (value is decimal)
                json.WriteValue((decimal)value);
            else if (value is long)
                json.WriteValue((long)value);
            else if (value is System.DateTime)
            {
                json.WriteValue(DateToString((System.DateTime)value));
            }
            else if (value is CompoundResponse)
                _ConvertCompoundToJson(json, (CompoundResponse)value);
            else if (value is IEnumerable)
            {
                json.WriteStartArray();
                foreach (object thisValue in ((IEnumerable)value))
                {
                    WriteOneJson(json, thisValue);
                }
                json.WriteEndArray();
            }
            else if (value is uint || value is UInt16 || value is sbyte)
                json.WriteValue(Convert.ToInt64(value));
            else if (value is ulong)
                json.WriteValue((ulong)value);
            else
                json.WriteValue(value.ToString());
        }

        /// <summary>Converts the given value to the XML representation.
        /// </summary>
        /// <param name="value">Value to convert.</param>
        /// <returns>String XML representation.</returns>
        public static string ConvertSuccessSingleToXml(object value)
        {
            // A null value becomes an empty element, as in WriteOneXML.
            return "<MeldaRixResponse><error>false</error><value>" + SecurityElement.Escape(value == null ? "" : value.ToString()) + "</value></MeldaRixResponse>";
        }

        /// <summary>Converts the given errorMessage to XML representation.
        /// </summary>
        /// <param name="errorMessage">Message to convert.</param>
        /// <returns>String XML representation.</returns>
        public static string ConvertErrorToXml(string errorMessage)
        {
            return "<MeldaRixResponse><error>true</error><errorMessage>" + SecurityElement.Escape(errorMessage) + "</errorMessage></MeldaRixResponse>";
        }

        /// <summary>Converts the given name/value pair to the XML representation.
        /// </summary>
        /// <param name="nameValuePairs">Names and corresponding values to convert.</param>
        /// <returns>String XML representation.</returns>
        public static string ConvertSuccessMultiToXml(params object[] nameValuePairs)
        {
            StringBuilder sb = new StringBuilder();

            sb.Append("<MeldaRixResponse><error>false</error><value>");
            for (int i = 0; i < nameValuePairs.Length; )
            {
                string key = (string)nameValuePairs[i++];
                string structureName = "";
                string[] keyParts = key.Split('{');
                if (keyParts.Length > 1)
                {
                    key = keyParts[0];
                    structureName = keyParts[1];
                }
                object value = nameValuePairs[i++];
                WriteOneXML(sb, key, structureName, value);
            }
            sb.Append("</value></MeldaRixResponse>");
            return sb.ToString();
        }

        /// <summary>Converts the given array of CompoundResponses to XML representation. Useful for searches.
        /// </summary>
        /// <param name="structureName">Name of each generated structure.</param>
        /// <param name="values">Values to include.</param>
        public static string ConvertSuccessCompoundArrayToXml(string structureName, CompoundResponse[] values)
        {
            StringBuilder sb = new StringBuilder();

            sb.Append("<MeldaRixResponse><error>false</error><value>");

            for (int i = 0; i < values.Length; i++)
            {
                _ConvertCompoundToXml(sb, structureName, values[i]);
            }

            sb.Append("</value></MeldaRixResponse>");

            return sb.ToString();
        }


        private static void _ConvertCompoundToXml(StringBuilder sb, string structureName, CompoundResponse cr)
        {
            // Element names, including key and structureName, are written without escaping, so
            // keys must already be valid XML names.
            sb.AppendFormat("<{0}>", structureName);

            // handle the full algorithmically
            object[] items = cr.ToArray();
            for (int i = 0; i < items.Length; )
            {
                string key = (string)items[i++];
                string subStructureName = "";
                string[] keys = key.Split('{');
                if (keys.Length > 1)
                {
                    key = keys[0];
                    subStructureName = keys[1];
                }
                object value = items[i++];
                WriteOneXML(sb, key, subStructureName, value);
            }

            sb.AppendFormat("</{0}>", structureName);
        }

        public static void WriteOneXML(StringBuilder sb, string key, object value)
        {
            WriteOneXML(sb, key, "", value);
        }

        public static void WriteOneXML(StringBuilder sb, string key, string structureName, object value)
        {
            if (value is System.DateTime)
            {
                sb.AppendFormat("<{0}>{1}</{0}>", key, DateToString((System.DateTime)value));
            }
            else if (value is CompoundResponse)
            {
                _ConvertCompoundToXml(sb, key, (CompoundResponse)value);
            }
            else if (value is IEnumerable && !(value is string))
            {
                if (String.IsNullOrEmpty(structureName))
                {
                    if (key.EndsWith("s") && key.Length > 1)
                        structureName = key.Substring(0, key.Length - 1);
                    else
                        structureName = key;
                }
                sb.AppendFormat("<{0}>", key);
                foreach (object item in (IEnumerable)value)
                {
                    WriteOneXML(sb, structureName, item);
                }
                sb.AppendFormat("</{0}>", key);
            }
            else
            {
                // Null becomes an empty element, for example <k></k>.
                if (value == null)
                    value = "";

                sb.AppendFormat("<{0}>{1}</{0}>", key, SecurityElement.Escape(value.ToString()));
            }
        }     
   }
}
