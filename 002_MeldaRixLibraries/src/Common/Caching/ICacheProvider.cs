using System;

namespace MeldaRix.Libraries.Common.Caching
{
    public interface ICacheProvider
    {
        /// <summary>
        /// Returns the cached value, or default(T) when the key is absent, expired or holds another type.
        /// </summary>
        T Get<T>(string key);

        /// <summary>
        /// Stores the value under key; without a time to live it stays until removed or cleared.
        /// </summary>
        void Set<T>(string key, T value, TimeSpan? timeToLive = null);

        /// <summary>
        /// Drops the entry stored under key, if any.
        /// </summary>
        void Remove<T>(string key);

        /// <summary>
        /// Drops every entry whose key starts with prefix (ordinal comparison).
        /// </summary>
        void RemoveKeysWithPrefix(string prefix);

        void ClearAll();
    }
}
