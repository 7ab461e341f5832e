/*
 * Provides per-key mutual exclusion: a caller enters with a string key and holds the returned
 * IDisposable for the length of its critical section. Each key maps to a one-slot SemaphoreSlim
 * held in a KeyLevelSafeCacheForLocking. Disposing releases that semaphore and, if asked, drops it
 * from the cache so idle keys don't pile up. A semaphore can be dropped while another caller still
 * waits on it, so entering re-checks the cache after each acquisition.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;

namespace CICOHostLibrary.Common
{
    public sealed class LockedExecutionRegion
    {
        private KeyLevelSafeCacheForLocking _keyLevelSafeCache;

        public LockedExecutionRegion()
        {
            _keyLevelSafeCache = new KeyLevelSafeCacheForLocking();
        }

        /// <summary>
        /// The removal flag applies per call, so one caller can drop the key's semaphore after its
        /// turn. An empty or null key makes the Locker constructor throw ArgumentNullException.
        /// </summary>
        public IDisposable Enter(string key, bool removeFromCacheOnDispose = false)
        {
            Locker locker = new Locker(key, _keyLevelSafeCache, removeFromCacheOnDispose);
            locker.Enter();
            return locker;
        }

        public async Task<IDisposable> EnterAsync(string key, bool removeFromCacheOnDispose = false)
        {
            // Calls internally the semaphore await. Implementing lock in a nice way.
            Locker locker = new Locker(key, _keyLevelSafeCache, removeFromCacheOnDispose);
            await locker.EnterAsync().ConfigureAwait(false);
            return locker;
        }
    }

    internal class Locker : IDisposable
    {

        private SemaphoreSlim? _locker;
        private KeyLevelSafeCacheForLocking _keyLevelSafeCache;
        private bool _removeFromCacheOnDispose;
        private string _key;

        public Locker(string key, KeyLevelSafeCacheForLocking keyLevelSafeCache, bool removeFromCacheOnDispose = false)
        {
            if (string.IsNullOrEmpty(key))
            {
                throw new ArgumentNullException(nameof(key));
            }
            _key = key;
            _removeFromCacheOnDispose = removeFromCacheOnDispose;
            _keyLevelSafeCache = keyLevelSafeCache ?? throw new ArgumentNullException(nameof(keyLevelSafeCache));
            // Fetched at construction; Enter moves to the key's current semaphore if this one was
            // removed from the cache before it was entered, and Dispose releases the one entered.
            _locker = _keyLevelSafeCache.ObtainLockerFor(_key);
        }

        /// <summary>
        /// Example: A disposes with removal while B waits on the same semaphore. B then acquires
        /// the dropped instance, ObtainLockerFor hands it a fresh one, and B releases the old one
        /// and waits on the new, so B and a later caller cannot both be inside.
        /// </summary>
        public void Enter()
        {
            while (true)
            {
                _locker!.Wait();
                SemaphoreSlim current = _keyLevelSafeCache.ObtainLockerFor(_key);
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
                await _locker!.WaitAsync().ConfigureAwait(false);
                SemaphoreSlim current = _keyLevelSafeCache.ObtainLockerFor(_key);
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

        #region IDisposable overrides

        /// <summary>
        /// Releases the semaphore if a Locker is collected without being disposed, so the key does
        /// not stay blocked.
        /// </summary>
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
        /// Nulling _locker makes a repeated Dispose skip a second release; GC.SuppressFinalize in
        /// Dispose stops the finalizer from releasing again.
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

        #endregion IDisposable overrides
    }
}
