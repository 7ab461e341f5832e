namespace MeldaRix.StorageCenter.Common.Security;

/// <summary>
/// Keeps computed values for a lifetime. When a value has expired and computing it again fails with
/// a tolerated exception (a passing network fault, say), the last value is served instead.
/// </summary>
internal sealed class StaleTolerantCache<TKey, TValue> where TKey : notnull
{
    private readonly TimeSpan _lifetime;
    private readonly Dictionary<TKey, (TValue Value, DateTime ExpiresAt)> _entries;

    public StaleTolerantCache(TimeSpan lifetime, IEqualityComparer<TKey> comparer)
    {
        _lifetime = lifetime;
        _entries = new Dictionary<TKey, (TValue, DateTime)>(comparer);
    }

    /// <summary>
    /// Only values for which isCacheable holds are kept. An exception isTolerated rejects is
    /// rethrown, as is any exception when no earlier value exists.
    /// </summary>
    public TValue Get(TKey key, Func<TKey, TValue> compute, Func<TValue, bool> isCacheable, Func<Exception, bool> isTolerated)
    {
        (TValue Value, DateTime ExpiresAt) entry;
        bool found;

        lock (_entries)
        {
            found = _entries.TryGetValue(key, out entry);
        }

        var now = DateTime.UtcNow;
        if (found && entry.ExpiresAt > now)
        {
            return entry.Value;
        }

        TValue value;
        try
        {
            value = compute(key);
        }
        catch (Exception ex) when (found && isTolerated(ex))
        {
            return entry.Value;
        }

        if (isCacheable(value))
        {
            lock (_entries)
            {
                _entries[key] = (value, now + _lifetime);
            }
        }

        return value;
    }
}
