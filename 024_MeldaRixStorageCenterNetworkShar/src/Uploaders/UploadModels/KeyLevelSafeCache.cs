using System.Collections;

namespace MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Uploaders.UploadModels;

/// <summary>
/// Hands out one lock object per key, so work on the same key is serialized without one global
/// lock.
/// </summary>
public class KeyLevelSafeCache
{
    // for preventing race conditions between requests when caching is enabled.
    private static readonly IDictionary S3CacheLock = new Hashtable();

    public static object ObtainLockerFor(string key)
    {
        // Check, insert and read happen under one lock, so racing callers share one locker and a
        // concurrent removal cannot leave a caller without one.
        lock (S3CacheLock)
        {
            if (!S3CacheLock.Contains(key))
            {
                S3CacheLock.Add(key, new object());
            }

            return S3CacheLock[key];
        }
    }

    /// <summary>
    /// A caller still holding a removed object no longer excludes new callers, who receive a fresh
    /// object.
    /// </summary>
    public static void RemoveLockerFor(string key)
    {
        if (S3CacheLock.Contains(key))
        {
            lock (S3CacheLock)
            {
                if (S3CacheLock.Contains(key))
                {
                    S3CacheLock.Remove(key);
                }
            }
        }
    }
}
