/*
 * Serializes work per string key by holding a semaphore taken from a shared
 * KeyLevelSafeCacheForLocking. The constructor fetches the key's semaphore, Enter or EnterAsync
 * acquires it, and Dispose releases it and, when requested, removes the key's entry from the
 * cache. The expected order is construct, enter, then dispose.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;

namespace MeldaRix.StorageCenter.CheckInCheckOutService.Common
{
    internal class Locker : IDisposable
    {
        private SemaphoreSlim _locker;
        private KeyLevelSafeCacheForLocking _keyLevelSafeCache;
        private bool _removeFromCacheOnDispose;
        private string _key;

        /// <summary>
        /// A null or empty key, or a null cache, throws ArgumentNullException before any semaphore
        /// is fetched.
        /// </summary>
        public Locker(string key, KeyLevelSafeCacheForLocking keyLevelSafeCache, bool removeFromCacheOnDispose = false)
        {
            if (string.IsNullOrEmpty(key))
            {
                throw new ArgumentNullException("key");
            }

            _key = key;
            _removeFromCacheOnDispose = removeFromCacheOnDispose;
            _keyLevelSafeCache = keyLevelSafeCache ?? throw new ArgumentNullException("keyLevelSafeCache");
            _locker = _keyLevelSafeCache.ObtainLockerFor(_key);
        }

        public void Enter()
        {
            while (true)
            {
                // After acquiring, the cache is asked again; if it now returns a different
                // semaphore for the key, the held one is released and the loop waits on the new
                // one, so Enter returns only holding the key's current semaphore.
                _locker.Wait();
                var current = _keyLevelSafeCache.ObtainLockerFor(_key);
                if (ReferenceEquals(current, _locker))
                {
                    return;
                }
                _locker.Release();
                _locker = current;
            }
        }

        public async Task EnterAsync()
        {
            while (true)
            {
                // Same retry as Enter, awaiting without resuming on the captured context.
                await _locker.WaitAsync().ConfigureAwait(false);
                var current = _keyLevelSafeCache.ObtainLockerFor(_key);
                if (ReferenceEquals(current, _locker))
                {
                    return;
                }
                _locker.Release();
                _locker = current;
            }
        }

        private void Leave()
        {
            if (_locker != null)
            {
                _locker.Release();
            }
        }

        ~Locker()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Clearing the field last means a repeated call finds null in Leave and releases nothing
        /// further.
        /// </summary>
        private void Dispose(bool disposing)
        {
            Leave();
            if (_removeFromCacheOnDispose)
            {
                _keyLevelSafeCache.RemoveLockerFor(_key);
            }
            _locker = null;
        }
    }
}
