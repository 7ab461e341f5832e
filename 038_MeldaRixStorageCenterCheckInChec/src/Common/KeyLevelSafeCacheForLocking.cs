/*
 * Keeps one single-slot SemaphoreSlim per string key. Work on the same key can then be serialised
 * while work on different keys runs independently.
 */
using System.Collections.Concurrent;
using System.Threading;

namespace MeldaRix.StorageCenter.CheckInCheckOutService.Common
{
    public class KeyLevelSafeCacheForLocking
    {
        private readonly ConcurrentDictionary<string, SemaphoreSlim> _lockers = new ConcurrentDictionary<string, SemaphoreSlim>();

        public SemaphoreSlim ObtainLockerFor(string key)
        {
            // GetOrAdd with an instance argument builds a new semaphore on every call, even when
            // the key exists. Only the stored semaphore is returned.
            return _lockers.GetOrAdd(key, new SemaphoreSlim(1));
        }

        public SemaphoreSlim RemoveLockerFor(string key)
        {
            _lockers.TryGetValue(key, out SemaphoreSlim semaphoreSlim);
            // Wait(0) succeeds only when nobody holds the semaphore, so a key in use is never
            // removed. In that case, and for an unknown key, the method returns null.
            if (semaphoreSlim != null && semaphoreSlim.Wait(0))
            {
                _lockers.TryRemove(key, out SemaphoreSlim semaphoreSlimForRemoveKey);
                semaphoreSlim.Release();
                return semaphoreSlimForRemoveKey;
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
