/*
 * Renders API replies in one of four formats chosen per request: plain text, JSON, JSONP or XML.
 * GetOutputFormat picks the format from an argument, the request items or the request parameter.
 * The Convert* methods then build the body string from a single value, from a flat array of
 * alternating names and values, or from CompoundResponse objects, and most JSON and XML paths pass
 * each value through WriteOneJson or WriteOneXML. Success bodies carry error=false plus a value,
 * while error bodies come from ApiError.ToCR. WriteError renders the error and throws
 * ApiHelperException instead of writing it, and the WriteSuccess* methods only throw
 * NotSupportedException.
 */
using System;
using System.Collections;
using System.IO;
using System.Security;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using MeldaRix.StorageCenter.Web.Shared.Exceptions;
using MeldaRix.StorageCenter.Web.Shared.HttpContextUtils;

namespace MeldaRix.StorageCenter.Web.Shared.ApiCommon
{
    public class ApiHelper
    {
        /// <summary>
        /// Shared by every static method of this class for reading request values and setting the
        /// response content type.
        /// </summary>
        private static readonly IHttpContextWrapper _httpContext = new HttpContextWrapper();

        /// <summary>
        /// Accepts a dotted chain of JavaScript-style identifiers, e.g. "cb" or
        /// "app.handlers.done"; anything else, such as "my-cb", fails the match.
        /// </summary>
        private static readonly Regex JsonPCallbackPattern =
            new Regex(@"^[A-Za-z_$][A-Za-z0-9_$]*(\.[A-Za-z_$][A-Za-z0-9_$]*)*$", RegexOptions.CultureInvariant);

        public static OutputFormat GetOutputFormat(string format = null)
        {
            // Precedence is an explicit argument, then a value stored in the request Items under
            // "fmt", then the "fmt" request parameter; if none is present the format is text.
            string fmt = format ?? (_httpContext.Items["fmt"] != null ? _httpContext.Items["fmt"].ToString() : _httpContext.Request["fmt"]);
            if (fmt == null)
                fmt = "text";
            // Matching is case-insensitive through ToLower, so "JSON" gives Json, and any
            // unrecognised value such as "csv" becomes Text rather than an error.
            if (fmt.ToLower() == "json")
                return OutputFormat.Json;
            else if (fmt.ToLower() == "jsonp")
                return OutputFormat.JsonP;
            else if (fmt.ToLower() == "xml")
                return OutputFormat.Xml;
            else
                return OutputFormat.Text;
        }

        /// <summary>
        /// Sets the content type on the current response. JSONP is labelled application/json like
        /// JSON, and GetContentType uses the same mapping.
        /// </summary>
        public static void WriteContentType(OutputFormat fmt)
        {
            switch (fmt)
            {
                case (OutputFormat.Json):
                case (OutputFormat.JsonP):
                    _httpContext.Response.ContentType = "application/json";
                    break;
                case (OutputFormat.Xml):
                    _httpContext.Response.ContentType = "application/xml";
                    break;
                default:
                    _httpContext.Response.ContentType = "text/plain";
                    break;
            }
        }

        /// <summary>
        /// Same mapping as WriteContentType, but it only returns the string and leaves the response
        /// alone; WriteError uses it so the type can travel inside the thrown exception.
        /// </summary>
        public static string GetContentType(OutputFormat fmt)
        {
            switch (fmt)
            {
                case (OutputFormat.Json):
                case (OutputFormat.JsonP):
                    return "application/json";
                case (OutputFormat.Xml):
                    return "application/xml";
                default:
                    return "text/plain";
            }
        }

        public static string WrapJsonP(string jsonData)
        {
            // The callback name comes from the jsonp_callback request parameter and defaults to
            // "callback".
            string jsonPCallback = _httpContext.Request["jsonp_callback"] ?? "callback";
            // A name that fails the identifier pattern is replaced rather than rejected, e.g.
            // "my-cb" becomes "callback", so the output is always NAME(json); with NAME matching
            // the pattern.
            if (!JsonPCallbackPattern.IsMatch(jsonPCallback))
                jsonPCallback = "callback";
            return jsonPCallback + "(" + jsonData + ");";
        }

        /// <summary>
        /// Legacy WebForms method - not supported in ASP.NET Core. Use exceptions or controller action results instead.
        /// </summary>
        public static void WriteSuccess(object value)
        {
            throw new NotSupportedException("WriteSuccess is a legacy WebForms pattern. Use ApiResult.Ok() instead.");
        }

        /// <summary>
        /// Legacy WebForms method - not supported in ASP.NET Core. Use exceptions or controller action results instead.
        /// </summary>
        public static void WriteSuccessMulti(object[] nameValuePairs)
        {
            throw new NotSupportedException("WriteSuccessMulti is a legacy WebForms pattern. Use ApiResult.Ok() instead.");
        }

        public static void WriteSuccessCompound(CompoundResponse value)
        {
            // value.ToArray() runs before the forwarded call, so a null value throws
            // NullReferenceException; otherwise WriteSuccessMulti throws NotSupportedException.
            WriteSuccessMulti(value.ToArray());
        }

        /// <summary>
        /// Legacy WebForms method - not supported in ASP.NET Core. Use exceptions or controller action results instead.
        /// </summary>
        public static void WriteSuccessCompoundArray(string structureName, CompoundResponse[] values)
        {
            throw new NotSupportedException("WriteSuccessCompoundArray is a legacy WebForms pattern. Use ApiResult.Ok() instead.");
        }

        public static void WriteError(string errorMessage)
        {
            // The parameterless constructor gives code SF_General, and a null message later shows
            // DefaultMessage.
            WriteError(new ApiError { Message = errorMessage });
        }

        public static void WriteError(ApiErrorCode code, string message)
        {
            WriteError(new ApiError(code, message));
        }

        /// <summary>
        /// Never returns normally. The body is rendered in the request's format and thrown inside
        /// ApiHelperException together with its content type, so every caller, including the
        /// ApiUtils validators, stops at this call.
        /// </summary>
        public static void WriteError(ApiError error)
        {
            var outputFormat = GetOutputFormat();
            var contentType = GetContentType(outputFormat);

            throw new ApiHelperException(ConvertError(outputFormat, error), contentType);
        }

        /// <summary>
        /// Renders one success value: text gets the escaped value alone, JSON and JSONP get
        /// {"error":false,"value":...}, and XML gets the value's escaped string inside
        /// MeldaRixResponse.
        /// </summary>
        public static string ConvertSuccess(OutputFormat fmt, object value)
        {
            switch (fmt)
            {
                case OutputFormat.Text:
                    return TextEscape(value);
                case OutputFormat.Json:
                    return ConvertSuccessSingleToJson(value);
                case OutputFormat.JsonP:
                    return WrapJsonP(ConvertSuccessSingleToJson(value));
                case OutputFormat.Xml:
                    return ConvertSuccessSingleToXml(value);
                // Reached only for an OutputFormat value outside the four cases; it answers with a
                // text error body instead of throwing.
                default:
                    var badFmtErr = new ApiError(ApiErrorCode.Op_InvalidParam, "Invalid output format");
                    return ConvertError(OutputFormat.Text, badFmtErr);
            }
        }

        /// <summary>
        /// Convenience overload that wraps a plain message and code in an ApiError before
        /// rendering.
        /// </summary>
        public static string ConvertError(OutputFormat fmt, string err, ApiErrorCode errorCode = ApiErrorCode.SF_General)
        {
            var convertedError = new ApiError(errorCode, err);
            return ConvertError(fmt, convertedError);
        }

        public static string ConvertError(OutputFormat fmt, ApiError err)
        {
            // Used by the JSON, JSONP and XML branches; the text branch builds its string
            // directly.
            StringBuilder sb = new StringBuilder();
            switch (fmt)
            {
                case OutputFormat.Text:
                    string errStr = err.Message ?? err.DefaultMessage;
                    // Text errors are a single line with no error code, e.g. a missing parameter
                    // gives "ERROR: Invalid request; missing 'id'.".
                    return "ERROR: " + errStr;
                case OutputFormat.Json:
                    {
                        StringWriter sw = new StringWriter(sb);
                        JsonWriter json = new JsonTextWriter(sw);
                        // ToCR yields error, errorMessage, errorCode and possibly errorValue,
                        // written as one flat object such as
                        // {"error":true,"errorMessage":"...","errorCode":N}.
                        _ConvertCompoundToJson(json, err.ToCR());
                        return sb.ToString();
                    }
                case OutputFormat.JsonP:
                    {
                        StringWriter sw = new StringWriter(sb);
                        JsonWriter json = new JsonTextWriter(sw);
                        _ConvertCompoundToJson(json, err.ToCR());
                        // The JSON is complete before wrapping, so the callback receives the same
                        // object as in the JSON case.
                        return WrapJsonP(sb.ToString());
                    }
                case OutputFormat.Xml:
                    // The error root element is MeldaRixResponse, the same as the success replies
                    // use.
                    _ConvertCompoundToXml(sb, "MeldaRixResponse", err.ToCR());
                    // The result has the same shape as a compound, e.g.
                    // <MeldaRixResponse><error>True</error><errorMessage>...</errorMessage><errorCode>N</errorCode></MeldaRixResponse>,
                    // with the boolean written through its ToString.
                    return sb.ToString();
                default:
                    err = new ApiError(ApiErrorCode.Op_InvalidParam, "Invalid output format");
                    return ConvertError(OutputFormat.Text, err);
            }
        }

        /// <summary>
        /// Takes a flat array of alternating names and values, e.g. ["id", 5, "tags{tag", list];
        /// the array needs an even length with string names at the even positions.
        /// </summary>
        public static string ConvertSuccessMulti(OutputFormat fmt, object[] nameValuePairs)
        {
            switch (fmt)
            {
                case OutputFormat.Text:
                    return ConvertSuccessMultiToText(nameValuePairs);
                case OutputFormat.Json:
                    return ConvertSuccessMultiToJson(nameValuePairs);
                case OutputFormat.JsonP:
                    return WrapJsonP(ConvertSuccessMultiToJson(nameValuePairs));
                case OutputFormat.Xml:
                    return ConvertSuccessMultiToXml(nameValuePairs);
                default:
                    var badFmtErr = new ApiError(ApiErrorCode.Op_InvalidParam, "Invalid output format");
                    return ConvertError(OutputFormat.Text, badFmtErr);
            }
        }

        /// <summary>
        /// CompoundResponse.ToArray supplies the alternating name/value array, so a compound
        /// renders exactly as ConvertSuccessMulti would render it.
        /// </summary>
        public static string ConvertSuccessCompound(OutputFormat fmt, CompoundResponse value)
        {
            return ConvertSuccessMulti(fmt, value.ToArray());
        }

        /// <summary>
        /// structureName only matters for XML, where it names the element around each item; text,
        /// JSON and JSONP ignore it.
        /// </summary>
        public static string ConvertSuccessCompoundArray(OutputFormat fmt, string structureName, CompoundResponse[] values)
        {
            switch (fmt)
            {
                case OutputFormat.Text:
                    return ConvertSuccessCompoundArrayToText(values);
                case OutputFormat.Json:
                    return ConvertSuccessCompoundArrayToJson(values);
                case OutputFormat.JsonP:
                    return WrapJsonP(ConvertSuccessCompoundArrayToJson(values));
                case OutputFormat.Xml:
                    return ConvertSuccessCompoundArrayToXml(structureName, values);
                default:
                    var badFmtErr = new ApiError(ApiErrorCode.Op_InvalidParam, "Invalid output format");
                    return ConvertError(OutputFormat.Text, badFmtErr);
            }
        }

        /// <summary>
        /// Used for every field of the text format, which is a flat string of fields separated by
        /// '|' and records separated by '~'.
        /// </summary>
        public static string TextEscape(object value)
        {
            // DateTimes use the compact DateToString form rather than their ToString text.
            if (value is DateTime)
            {
                return DateToString((DateTime)value);
            }
            else if (value == null || value is System.Collections.Generic.IEnumerable<CompoundResponse> || value is CompoundResponse)
            {
                // Cannot be represented in text
                return "";
            }
            else
            {
                // '{' is replaced first, so the braces added by the later replacements are not
                // escaped again; e.g. "a|b~c" becomes "a{bar}b{tilde}c".
                return value.ToString().Replace("{", "{lbrace}").Replace("|", "{bar}").Replace("~", "{tilde}");
            }
        }

        /// <summary>
        /// Writes only values, never names, separated by '|', so a reader must know the field
        /// order; e.g. ["id", 5, "name", "x|y"] gives "5|x{bar}y".
        /// </summary>
        public static string ConvertSuccessMultiToText(params object[] nameValuePairs)
        {
            StringBuilder sb = new StringBuilder();
            // i advances by two per pass inside the body, once for the name and once for the
            // value.
            for (int i = 0; i < nameValuePairs.Length; )
            {
                string name = (string)nameValuePairs[i++];
                string[] nameParts = name.Split('{');
                object value = nameValuePairs[i++];
                sb.Append(TextEscape(value));
                // The check comes after both reads, so no '|' follows the last value.
                if (i < nameValuePairs.Length)
                {
                    sb.Append('|');
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Fixed 14-digit year-to-second form with no separators, used for DateTime values by
        /// TextEscape, WriteOneJson and WriteOneXML.
        /// </summary>
        public static string DateToString(DateTime value)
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

        /// <summary>
        /// Records are joined with '~' and the fields of a record with '|', e.g. two records (1,
        /// "a") and (2, "b") give "1|a~2|b".
        /// </summary>
        public static string ConvertSuccessCompoundArrayToText(CompoundResponse[] values)
        {
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < values.Length; )
            {
                sb.Append(ConvertSuccessMultiToText(values[i++].ToArray()));
                if (i < values.Length)
                {
                    sb.Append("~");
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// The value may itself become an object or an array, since WriteOneJson recurses into
        /// compounds and sequences.
        /// </summary>
        public static string ConvertSuccessSingleToJson(object value)
        {
            StringBuilder sb = new StringBuilder();
            StringWriter sw = new StringWriter(sb);
            JsonWriter json = new JsonTextWriter(sw);
            json.WriteStartObject();
            json.WritePropertyName("error");
            json.WriteValue(false);
            json.WritePropertyName("value");
            WriteOneJson(json, value);
            json.WriteEndObject();
            return sb.ToString();
        }

        /// <summary>
        /// Builds a minimal error object with no errorCode; ConvertError through ApiError.ToCR is
        /// the path that includes one.
        /// </summary>
        public static string ConvertErrorToJson(string errorMessage)
        {
            StringBuilder sb = new StringBuilder();
            StringWriter sw = new StringWriter(sb);
            JsonWriter json = new JsonTextWriter(sw);
            json.WriteStartObject();
            json.WritePropertyName("error");
            json.WriteValue(true);
            json.WritePropertyName("errorMessage");
            json.WriteValue(errorMessage);
            json.WriteEndObject();
            return sb.ToString();
        }

        /// <summary>
        /// Writes a CompoundResponse as a bare object, without the error/value envelope.
        /// </summary>
        public static string ConvertStandaloneCRToJson(CompoundResponse value)
        {
            StringBuilder sb = new StringBuilder();
            StringWriter sw = new StringWriter(sb);
            JsonWriter json = new JsonTextWriter(sw);
            WriteOneJson(json, value);
            return sb.ToString();
        }

        public static string ConvertSuccessMultiToJson(params object[] nameValuePairs)
        {
            StringBuilder sb = new StringBuilder();
            StringWriter sw = new StringWriter(sb);
            JsonWriter json = new JsonTextWriter(sw);
            json.WriteStartObject();
            json.WritePropertyName("error");
            json.WriteValue(false);
            json.WritePropertyName("value");
            json.WriteStartObject();

            for (int i = 0; i < nameValuePairs.Length; )
            {
                string name = (string)nameValuePairs[i++];
                // A name such as "files{file" is cut to "files"; the part after '{' is used only
                // by the XML writer.
                string[] nameParts = name.Split('{');
                if (nameParts.Length > 1)
                {
                    name = nameParts[0];
                }
                object value = nameValuePairs[i++];
                json.WritePropertyName(name);
                WriteOneJson(json, value);
            }

            // Two closes: first the value object, then the outer envelope.
            json.WriteEndObject();
            json.WriteEndObject();
            return sb.ToString();
        }

        /// <summary>
        /// Each CompoundResponse becomes one element of the value array, e.g.
        /// {"error":false,"value":[{...},{...}]}; an empty input gives an empty array.
        /// </summary>
        public static string ConvertSuccessCompoundArrayToJson(CompoundResponse[] values)
        {
            StringBuilder sb = new StringBuilder();
            StringWriter sw = new StringWriter(sb);
            JsonWriter json = new JsonTextWriter(sw);
            json.WriteStartObject();
            json.WritePropertyName("error");
            json.WriteValue(false);
            json.WritePropertyName("value");
            json.WriteStartArray();

            for (int i = 0; i < values.Length; ++i)
            {
                _ConvertCompoundToJson(json, values[i]);
            }

            json.WriteEndArray();
            json.WriteEndObject();
            return sb.ToString();
        }

        /// <summary>
        /// Writes one compound as a JSON object with the same name-cutting rule as
        /// ConvertSuccessMultiToJson; nested compounds and lists recurse through WriteOneJson.
        /// </summary>
        private static void _ConvertCompoundToJson(JsonWriter json, CompoundResponse cr)
        {
            json.WriteStartObject();
            object[] nameValuePairs = cr.ToArray();
            for (int i = 0; i < nameValuePairs.Length; )
            {
                string name = (string)nameValuePairs[i++];
                string[] nameParts = name.Split('{');
                if (nameParts.Length > 1)
                {
                    name = nameParts[0];
                }
                object value = nameValuePairs[i++];
                json.WritePropertyName(name);
                WriteOneJson(json, value);
            }
            json.WriteEndObject();
        }

        /// <summary>
        /// When value is null, the null is written and nothing else, so exactly one token is written.
        /// A type not listed below is written as its string form.
        /// </summary>
        private static void WriteOneJson(JsonWriter json, object value)
        {
            if (value == null)
            {
                // Default value
                json.WriteValue((string)null);
                return;
            }
            // Small integer types are widened to Int32 so they are written as plain JSON numbers.
            if (value is int || value is byte || value is Int16)
            {
                json.WriteValue(Convert.ToInt32(value));
            }
            else if (value is String)
            {
                // This branch precedes the IEnumerable one, which a string would otherwise match
                // and be written as an array of characters.
                json.WriteValue((String)value);
            }
            else if (value is Boolean)
            {
                json.WriteValue((Boolean)value);
            }
            else if (value is double || value is float)
            {
                json.WriteValue(Convert.ToDouble(value));
            }
            else if (value is decimal)
            {
                json.WriteValue((decimal)value);
            }
            else if (value is Int64)
            {
                json.WriteValue((Int64)value);
            }
            else if (value is DateTime)
            {
                // Dates become strings in the compact DateToString form, not ISO 8601.
                json.WriteValue(DateToString((DateTime)value));
            }
            else if (value is CompoundResponse)
            {
                // Checked before IEnumerable, so a compound is written as an object even if it can
                // be enumerated.
                _ConvertCompoundToJson(json, (CompoundResponse)value);
            }
            else if (value is IEnumerable)
            {
                // Any other sequence, such as an array or list, becomes a JSON array, and each
                // item is written by this same method, so nesting can go to any depth.
                json.WriteStartArray();
                foreach (object val in (IEnumerable)value)
                {
                    WriteOneJson(json, val);
                }
                json.WriteEndArray();
            }
            else if (value is uint || value is UInt16 || value is sbyte)
            {
                // Widened to Int64, so a uint above Int32.MaxValue keeps its value.
                json.WriteValue(Convert.ToInt64(value));
            }
            else if (value is ulong)
            {
                json.WriteValue((ulong)value);
            }
            else
            {
                // Fallback for anything else, e.g. a Guid or an enum; a boxed enum matches none of
                // the numeric tests, so it is written by name, not number.
                json.WriteValue(value.ToString());
            }
        }

        /// <summary>
        /// A null value becomes an empty element, as in WriteOneXML.
        /// </summary>
        public static string ConvertSuccessSingleToXml(object value)
        {
            // The value's ToString text is XML-escaped and placed in the value element; nested
            // compounds or lists are not expanded here.
            return "<MeldaRixResponse><error>false</error><value>" + SecurityElement.Escape(value == null ? "" : value.ToString()) +
                   "</value></MeldaRixResponse>";
        }

        /// <summary>
        /// Like ConvertErrorToJson, this carries only the message, with no errorCode element.
        /// </summary>
        public static string ConvertErrorToXml(string errorMessage)
        {
            return "<MeldaRixResponse><error>true</error><errorMessage>" + SecurityElement.Escape(errorMessage) +
                   "</errorMessage></MeldaRixResponse>";
        }

        /// <summary>
        /// Each name may carry a structure name after '{', e.g. "files{file" gives a files element
        /// whose list items are file elements.
        /// </summary>
        public static string ConvertSuccessMultiToXml(params object[] nameValuePairs)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("<MeldaRixResponse><error>false</error><value>");

            for (int i = 0; i < nameValuePairs.Length; )
            {
                string name = (string)nameValuePairs[i++];
                string structureName = "";
                string[] nameParts = name.Split('{');
                if (nameParts.Length > 1)
                {
                    name = nameParts[0];
                    structureName = nameParts[1];
                }
                object value = nameValuePairs[i++];
                WriteOneXML(sb, name, structureName, value);
            }

            sb.Append("</value></MeldaRixResponse>");
            return sb.ToString();
        }

        /// <summary>
        /// Each compound becomes one element named structureName inside value, e.g. "user" gives
        /// &lt;value&gt;&lt;user&gt;...&lt;/user&gt;&lt;user&gt;...&lt;/user&gt;&lt;/value&gt;.
        /// </summary>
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

        /// <summary>
        /// Wraps the compound's fields in an element named structureName. Names reach the output as
        /// given, so they must be valid XML element names.
        /// </summary>
        private static void _ConvertCompoundToXml(StringBuilder sb, string structureName, CompoundResponse cr)
        {
            sb.AppendFormat("<{0}>", structureName);
            object[] nameValuePairs = cr.ToArray();
            for (int i = 0; i < nameValuePairs.Length; )
            {
                string name = (string)nameValuePairs[i++];
                string listStructureName = "";
                string[] nameParts = name.Split('{');
                if (nameParts.Length > 1)
                {
                    name = nameParts[0];
                    listStructureName = nameParts[1];
                }
                object value = nameValuePairs[i++];
                WriteOneXML(sb, name, listStructureName, value);
            }
            sb.AppendFormat("</{0}>", structureName);
        }

        /// <summary>
        /// Overload with no structure name, so a list value uses the pluralisation rule.
        /// </summary>
        public static void WriteOneXML(StringBuilder sb, string key, object value)
        {
            WriteOneXML(sb, key, "", value);
        }

        /// <summary>
        /// DateTime and CompoundResponse are tested before IEnumerable, and string is excluded from
        /// it, so text stays a single escaped element.
        /// </summary>
        public static void WriteOneXML(StringBuilder sb, string key, string structureName, object value)
        {
            if (value is DateTime)
            {
                sb.AppendFormat("<{0}>{1}</{0}>", key, DateToString((DateTime)value));
            }
            else if (value is CompoundResponse)
            {
                _ConvertCompoundToXml(sb, key, (CompoundResponse)value);
            }
            else if (value is IEnumerable && !(value is string))
            {
                // Pluralize structures
                if (string.IsNullOrEmpty(structureName))
                {
                    // Drops one trailing 's', so "files" gives "file", while the length check
                    // keeps a bare "s" as "s".
                    if (key.EndsWith("s") && key.Length > 1)
                        structureName = key.Substring(0, key.Length - 1);
                    else
                        structureName = key;
                }

                sb.AppendFormat("<{0}>", key);
                foreach (object item in (IEnumerable)value)
                {
                    // Items recurse with structureName as their key and no structure name of their
                    // own, so a nested list pluralises again from that key.
                    WriteOneXML(sb, structureName, item);
                }
                sb.AppendFormat("</{0}>", key);
                return;
            }
            else
            {
                if (value == null)
                {
                    // A null becomes an empty element, e.g. <name></name>.
                    value = "";
                }
                // SecurityElement.Escape replaces <, >, &, " and ' with entities; the key itself
                // is written as given.
                sb.AppendFormat("<{0}>{1}</{0}>", key, SecurityElement.Escape(value.ToString()));
            }
        }
    }
}
