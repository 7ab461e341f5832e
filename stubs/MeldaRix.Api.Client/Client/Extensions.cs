// Stands in for the maker's API client SDK (MeldaRix.Api.Client.Extensions): helpers on client models.
using System;
using MeldaRix.Api.Client.Models;

namespace MeldaRix.Api.Client.Extensions
{
    public static class ModelExtensions
    {
        /// <summary>An enum value (of any enum type) as the client's SafeEnum of <typeparamref name="TEnum"/>, matched by name.</summary>
        public static SafeEnum<TEnum> ToSafeEnum<TEnum>(this Enum value) where TEnum : struct
        {
            return value == null ? null : SafeEnum<TEnum>.Create(value.ToString());
        }
    }
}
