/*
 * Keeps values in a process-wide concurrent dictionary with ordinal keys, each entry with an
 * optional expiry time in UTC. Set stores or replaces an entry, and Get returns it until that time
 * and removes it on the first read after. The remove methods drop entries by key, by prefix, or
 * all at once.
 */
using System;
using System.Collections.Concurrent;

namespace MeldaRix.Libraries.Common.Caching
{
    /// <summary>
    /// Process-wide cache held in memory; entries expire lazily when read after their time to live.
    /// </summary>
    public class InMemoryCacheProvider : ICacheProvider
    {
        public static InMemoryCacheProvider Instance { get; } = new InMemoryCacheProvider();

        private readonly ConcurrentDictionary<string, Entry> _entries = new ConcurrentDictionary<string, Entry>(StringComparer.Ordinal);

        private sealed class Entry
        {
            public object Value;
            public DateTime? ExpiresUtc;
        }

        public T Get<T>(string key)
        {
            if (key == null || !_entries.TryGetValue(key, out var entry))
            {
                return default(T);
            }
            // An entry counts as expired once its time is at or before now; e.g. a 10-minute TTL
            // set at 12:00:00 is gone from 12:10:00 onward, and nothing removes it until it is
            // read.
            if (entry.ExpiresUtc.HasValue && entry.ExpiresUtc.Value <= DateTime.UtcNow)
            {
                _entries.TryRemove(key, out _);
                return default(T);
            }
            // A stored value of another type, or a stored null, yields default(T) rather than
            // throwing.
            return entry.Value is T value ? value : default(T);
        }

        public void Set<T>(string key, T value, TimeSpan? timeToLive = null)
        {
            if (key == null)
            {
                throw new ArgumentNullException(nameof(key));
            }
            // Replaces any entry under the same key, so setting again also resets the expiry; a
            // null timeToLive never expires.
            _entries[key] = new Entry
            {
                Value = value,
                ExpiresUtc = timeToLive.HasValue ? DateTime.UtcNow.Add(timeToLive.Value) : null
            };
        }

        public void Remove<T>(string key)
        {
            if (key != null)
            {
                _entries.TryRemove(key, out _);
            }
        }

        public void RemoveKeysWithPrefix(string prefix)
        {
            if (prefix == null)
            {
                return;
            }
            // Enumerating the Keys of a ConcurrentDictionary gives a snapshot, so removing entries
            // inside the loop is allowed.
            foreach (var key in _entries.Keys)
            {
                if (key.StartsWith(prefix, StringComparison.Ordinal))
                {
                    _entries.TryRemove(key, out _);
                }
            }
        }

        public void ClearAll()
        {
            _entries.Clear();
        }
    }
}
