/*
 * Hands out one single-permit semaphore per string key, so work on the same key runs one at a time
 * while different keys run in parallel; callers wait on and release it themselves.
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
            return _lockers.GetOrAdd(key, new SemaphoreSlim(1));
        }

        public SemaphoreSlim RemoveLockerFor(string key)
        {
            _lockers.TryGetValue(key, out SemaphoreSlim semaphoreSlim);
            // Wait(0) claims the semaphore without blocking, so an entry held by another caller
            // stays and null is returned.
            if (semaphoreSlim != null && semaphoreSlim.Wait(0))
            {
                // Removes the entry only while it is still the semaphore taken here, not a newer
                // one that another caller may hold.
                var removed = _lockers.TryRemove(new KeyValuePair<string, SemaphoreSlim>(key, semaphoreSlim));
                semaphoreSlim.Release();
                // Null here means another caller removed or replaced the entry first.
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
