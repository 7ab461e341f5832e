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
            // Double-checked insert: the outer check skips locking once a key exists, and the
            // inner check keeps two racing callers from both adding it.
            if (!S3CacheLock.Contains(key))
                lock (S3CacheLock)
                    if (!S3CacheLock.Contains(key))
                        S3CacheLock.Add(key, new object());

            return S3CacheLock[key];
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
