// Stands in for the maker's API client SDK (MeldaRix.Api.Client.Extensions): helpers on client models.
using System;
using MeldaRix.Api.Client.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MeldaRix.Api.Client.Extensions
{
    public static class ModelExtensions
    {
        /// <summary>An enum value (of any enum type) as the client's SafeEnum of <typeparamref name="TEnum"/>, matched by name.</summary>
        public static SafeEnum<TEnum> ToSafeEnum<TEnum>(this Enum value) where TEnum : struct
        {
            return value == null ? null : SafeEnum<TEnum>.Create(value.ToString());
        }

        /// <summary>
        /// A property of the answer that the model has no member for (e.g. an item's "Properties" bag),
        /// read as <typeparamref name="T"/>; false (and the default) when absent or not of that shape.
        /// </summary>
        public static bool TryGetProperty<T>(this ODataObject o, string name, out T value)
        {
            value = default(T);
            JToken token;
            if (o == null || o.ExtensionData == null || !o.ExtensionData.TryGetValue(name, out token) || token == null || token.Type == JTokenType.Null)
            {
                return false;
            }
            try
            {
                value = token.ToObject<T>();
                return true;
            }
            catch (JsonException)
            {
                return false;
            }
            catch (ArgumentException)
            {
                return false;
            }
        }
    }
}
