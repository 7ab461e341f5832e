using System.Collections.Concurrent;
using System.Threading;

namespace MeldaRix.StorageCenter.CheckInCheckOutService.Common
{
    public class KeyLevelSafeCacheForLocking
    {
        private readonly ConcurrentDictionary<string, SemaphoreSlim> S3CacheLock = new ConcurrentDictionary<string, SemaphoreSlim>();

        public SemaphoreSlim ObtainLockerFor(string key)
        {
            SemaphoreSlim semaphoreSlim = S3CacheLock.GetOrAdd(key, new SemaphoreSlim(1));
            return semaphoreSlim;
        }

        public SemaphoreSlim RemoveLockerFor(string key)
        {
            S3CacheLock.TryGetValue(key, out SemaphoreSlim semaphoreSlim);
            if (semaphoreSlim != null && semaphoreSlim.Wait(0))
            {
                S3CacheLock.TryRemove(key, out SemaphoreSlim semaphoreSlimForRemoveKey);
                semaphoreSlim.Release();
                return semaphoreSlimForRemoveKey;
            }

            return null;
        }

        public int GetSize()
        {
            return S3CacheLock.Count;
        }

        public bool ContainsKey(string key)
        {
            return S3CacheLock.ContainsKey(key);
        }

        public void Clear()
        {
            S3CacheLock.Clear();
        }

    }
}
