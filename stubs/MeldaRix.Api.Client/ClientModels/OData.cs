// Stands in for the maker's API client SDK (MeldaRix.Api.Client.Models): the OData base types the client
// reads and writes.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MeldaRix.Api.Client.Models
{
    /// <summary>Base of every model the client sends or gets.</summary>
    public partial class ODataObject
    {
        private string _type;

        [JsonProperty("odata.metadata", NullValueHandling = NullValueHandling.Ignore)]
        public string MetadataUrl { get; set; }

        [JsonProperty("odata.type")]
        public string __type
        {
            get { return _type ?? "MeldaRix.Api.Models." + GetType().Name; }
            set { _type = value; }
        }

        public string Id { get; set; }

        [JsonProperty("url", NullValueHandling = NullValueHandling.Ignore)]
        public Uri url { get; set; }

        /// <summary>Properties of the JSON that no member of the class holds (read through TryGetProperty).</summary>
        [JsonExtensionData]
        internal IDictionary<string, JToken> ExtensionData { get; set; } = new Dictionary<string, JToken>();
    }

    public class ODataFeed<T> : ODataObject where T : ODataObject
    {
        [JsonProperty("odata.count")]
        public int count { get; set; }

        [JsonProperty("odata.nextLink", NullValueHandling = NullValueHandling.Ignore)]
        public string nextLink { get; set; }

        [JsonProperty("value")]
        public IEnumerable<T> Feed { get; set; } = new List<T>();
    }

    /// <summary>An enum value that may arrive as a name this side does not know.</summary>
    [JsonConverter(typeof(SafeEnumConverter))]
    public class SafeEnum<TEnum> where TEnum : struct
    {
        public SafeEnum()
        {
        }

        public SafeEnum(TEnum value)
        {
            Enum = value;
            Object = value.ToString();
        }

        public TEnum? Enum { get; set; }

        /// <summary>The text as it came.</summary>
        public string Object { get; set; }

        public static implicit operator SafeEnum<TEnum>(TEnum value)
        {
            return new SafeEnum<TEnum>(value);
        }

        /// <summary>
        /// A lock type as the API models name it, matched by name. AutoMapper maps the API models'
        /// FileLock onto the client's through this (and back through the operator below).
        /// </summary>
        public static explicit operator SafeEnum<TEnum>(MeldaRix.Api.Models.LockType value)
        {
            return Create(value.ToString());
        }

        /// <summary>The value as the API models' lock type, matched by name (Unknown when the text names none).</summary>
        public static explicit operator MeldaRix.Api.Models.LockType(SafeEnum<TEnum> value)
        {
            MeldaRix.Api.Models.LockType parsed;
            return value != null && System.Enum.TryParse(value.Object, true, out parsed) ? parsed : MeldaRix.Api.Models.LockType.Unknown;
        }

        public static bool operator ==(SafeEnum<TEnum> left, TEnum right)
        {
            return !ReferenceEquals(left, null) && left.Enum.HasValue && EqualityComparer<TEnum>.Default.Equals(left.Enum.Value, right);
        }

        public static bool operator !=(SafeEnum<TEnum> left, TEnum right)
        {
            return !(left == right);
        }

        public static bool operator >=(SafeEnum<TEnum> left, TEnum right)
        {
            return !ReferenceEquals(left, null) && left.Enum.HasValue && Comparer<TEnum>.Default.Compare(left.Enum.Value, right) >= 0;
        }

        public static bool operator <=(SafeEnum<TEnum> left, TEnum right)
        {
            return !ReferenceEquals(left, null) && left.Enum.HasValue && Comparer<TEnum>.Default.Compare(left.Enum.Value, right) <= 0;
        }

        public static SafeEnum<TEnum> Create(string text)
        {
            TEnum parsed;
            return new SafeEnum<TEnum> { Object = text, Enum = System.Enum.TryParse(text, true, out parsed) ? parsed : (TEnum?)null };
        }

        /// <summary>The text as it came; for a value set only through Enum, that value's name.</summary>
        public override string ToString()
        {
            return Object ?? Enum?.ToString();
        }

        public override bool Equals(object obj)
        {
            var other = obj as SafeEnum<TEnum>;
            return other != null && (Enum.HasValue || other.Enum.HasValue ? Nullable.Equals(Enum, other.Enum) : string.Equals(Object, other.Object, StringComparison.OrdinalIgnoreCase));
        }

        public override int GetHashCode()
        {
            return Enum.HasValue ? Enum.Value.GetHashCode() : (Object ?? string.Empty).ToLowerInvariant().GetHashCode();
        }
    }

    internal class SafeEnumConverter : JsonConverter
    {
        public override bool CanConvert(Type objectType)
        {
            return objectType.IsGenericType && objectType.GetGenericTypeDefinition() == typeof(SafeEnum<>);
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            if (reader.TokenType == JsonToken.Null)
            {
                return null;
            }
            string text = Convert.ToString(reader.Value, System.Globalization.CultureInfo.InvariantCulture);
            return objectType.GetMethod("Create", BindingFlags.Public | BindingFlags.Static).Invoke(null, new object[] { text });
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            writer.WriteValue(value?.ToString());
        }
    }
}

namespace MeldaRix.Api.Client
{
    /// <summary>
    /// Reads a model as the subtype its "odata.type" names (e.g. an Item that is a Folder), looking for
    /// that class name in the namespace of the declared type.
    /// </summary>
    internal class ODataTypeConverter : JsonConverter
    {
        public override bool CanWrite
        {
            get { return false; }
        }

        public override bool CanConvert(Type objectType)
        {
            return (typeof(Models.ODataObject).IsAssignableFrom(objectType) || typeof(Api.Models.ODataObject).IsAssignableFrom(objectType))
                && !objectType.IsGenericType;
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            if (reader.TokenType == JsonToken.Null)
            {
                return null;
            }
            JObject jo = JObject.Load(reader);
            Type target = objectType;
            string typeName = (string)jo["odata.type"];
            if (!string.IsNullOrEmpty(typeName))
            {
                string shortName = typeName.Substring(typeName.LastIndexOf('.') + 1);
                Type named = objectType.Assembly.GetType(objectType.Namespace + "." + shortName);
                if (named != null && objectType.IsAssignableFrom(named) && !named.IsAbstract)
                {
                    target = named;
                }
            }
            object instance = Activator.CreateInstance(target);
            using (JsonReader sub = jo.CreateReader())
            {
                serializer.Populate(sub, instance);
            }
            return instance;
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            throw new NotSupportedException();
        }
    }
}
