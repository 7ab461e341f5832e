using System.Collections;

namespace MeldaRix.Api.Common
{
    /// <summary>
    /// Hands out one shared lock object per key so callers can serialize work on the same cache
    /// entry while other keys proceed independently.
    /// </summary>
    public class KeyLevelSafeCache
    {
        private static readonly IDictionary S3CacheLock = new Hashtable();

        public static object ObtainLockerFor(string key)
        {
            // Check, insert and read happen under one lock, so racing callers share one locker
            // and a concurrent removal cannot leave a caller without one.
            lock (S3CacheLock)
            {
                if (!S3CacheLock.Contains(key))
                    S3CacheLock.Add(key, new object());

                return S3CacheLock[key];
            }
        }

        public static void RemoveLockerFor(string key)
        {
            if (S3CacheLock.Contains(key))
                lock (S3CacheLock)
                    if (S3CacheLock.Contains(key))
                        S3CacheLock.Remove(key);

        }
    }
}
