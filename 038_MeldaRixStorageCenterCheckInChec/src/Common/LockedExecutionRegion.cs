/*
 * Hands out per-key locks: each Enter or EnterAsync call builds a Locker for the key over one
 * shared cache, enters it, and returns it so the caller releases it by disposing.
 */
using MeldaRix.Libraries.Common.Extensions;
using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;

namespace MeldaRix.StorageCenter.CheckInCheckOutService.Common
{
    public sealed class LockedExecutionRegion
    {
        KeyLevelSafeCacheForLocking _keyLevelSafeCache = null;

        public LockedExecutionRegion() { _keyLevelSafeCache = new KeyLevelSafeCacheForLocking(); }

        /// <summary>
        /// removeFromCacheOnDispose is passed to the Locker unchanged.
        /// </summary>
        public IDisposable Enter(string key, bool removeFromCacheOnDispose = false)
        {
            var locker = new Locker(key, this._keyLevelSafeCache, removeFromCacheOnDispose);
            locker.Enter();
            return locker;
        }

        /// <summary>
        /// ConfigureAwait(false) keeps the continuation off the caller's synchronization context.
        /// </summary>
        public async Task<IDisposable> EnterAsync(string key, bool removeFromCacheOnDispose = false)
        {
            var locker = new Locker(key, this._keyLevelSafeCache, removeFromCacheOnDispose);
            await locker.EnterAsync().ConfigureAwait(false);
            return locker;
        }
    }
}
