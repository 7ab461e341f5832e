using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;

namespace CICOHostLibrary.Common
{
    /// <summary>
    /// One SemaphoreSlim of count 1 per key. Callers sharing a key run one at a time, while
    /// different keys proceed concurrently.
    /// </summary>
    public class KeyLevelSafeCacheForLocking
    {
        private readonly ConcurrentDictionary<string, SemaphoreSlim> _lockers = new ConcurrentDictionary<string, SemaphoreSlim>();

        // Use to get locker against any key.
        public SemaphoreSlim ObtainLockerFor(string key)
        {
            // GetOrAdd returns the existing semaphore when the key is present, so all callers
            // share one and the newly built one is discarded.
            return _lockers.GetOrAdd(key, new SemaphoreSlim(1));
        }

        public SemaphoreSlim? RemoveLockerFor(string key)
        {
            _lockers.TryGetValue(key, out SemaphoreSlim? semaphoreSlim);
            // Removes only when nobody holds the semaphore, taken here so that no one enters it
            // meanwhile, and only while the key still maps to it; a locker that fetched it before
            // finds it gone and moves to the key's current one.
            if (semaphoreSlim != null && semaphoreSlim.Wait(0))
            {
                bool removed = ((ICollection<KeyValuePair<string, SemaphoreSlim>>)_lockers).Remove(new KeyValuePair<string, SemaphoreSlim>(key, semaphoreSlim));
                semaphoreSlim.Release();
                return removed ? semaphoreSlim : null;
            }
            return null;
        }

        public int GetSize()
        {
            return _lockers.Count;
        }

        public bool ContainsKey(string key)
        {
            return _lockers.ContainsKey(key);
        }

        public void Clear()
        {
            _lockers.Clear();
        }

    }
}
