using System;
using Newtonsoft.Json;

namespace MeldaRix.Libraries.Common
{
    /// <summary>
    /// JSON (de)serialization with settings that never read or write .NET type names, so a payload
    /// cannot choose the type that gets created.
    /// </summary>
    public static class SafeJsonConverter
    {
        public static JsonSerializerSettings GetDefaultSettings()
        {
            return new JsonSerializerSettings
            {
                TypeNameHandling = TypeNameHandling.None,
                MetadataPropertyHandling = MetadataPropertyHandling.Ignore,
                MaxDepth = 64
            };
        }

        public static string Serialize(object value)
        {
            return JsonConvert.SerializeObject(value, GetDefaultSettings());
        }

        public static string Serialize(object value, Formatting formatting)
        {
            return JsonConvert.SerializeObject(value, formatting, GetDefaultSettings());
        }

        public static T Deserialize<T>(string value)
        {
            return JsonConvert.DeserializeObject<T>(value, GetDefaultSettings());
        }

        /// <summary>
        /// Deserializes with the caller's settings (converters, formats), keeping type names off.
        /// </summary>
        public static T Deserialize<T>(string value, JsonSerializerSettings settings)
        {
            settings.TypeNameHandling = TypeNameHandling.None;
            settings.MetadataPropertyHandling = MetadataPropertyHandling.Ignore;
            return JsonConvert.DeserializeObject<T>(value, settings);
        }

        /// <summary>
        /// Parses into the untyped JSON tree (objects become JObject), for dynamic access.
        /// </summary>
        public static object Deserialize(string value)
        {
            return JsonConvert.DeserializeObject(value, GetDefaultSettings());
        }
    }
}
