using System.Collections;

namespace MeldaRix.Api.Common
{
	public class KeyLevelSafeCache
	{
		private static readonly IDictionary S3CacheLock;

		static KeyLevelSafeCache() => KeyLevelSafeCache.S3CacheLock = (IDictionary) new Hashtable();

		public static object ObtainLockerFor(string key)
		{
			// Check, insert and read happen under one lock, so racing callers share one locker
			// and a concurrent removal cannot leave a caller without one.
			lock (KeyLevelSafeCache.S3CacheLock)
			{
				if (!KeyLevelSafeCache.S3CacheLock.Contains((object) key))
					KeyLevelSafeCache.S3CacheLock.Add((object) key, new object());
				return KeyLevelSafeCache.S3CacheLock[(object) key];
			}
		}

		public static void RemoveLockerFor(string key)
		{
			if (!KeyLevelSafeCache.S3CacheLock.Contains((object) key))
				return;
			lock (KeyLevelSafeCache.S3CacheLock)
			{
				if (!KeyLevelSafeCache.S3CacheLock.Contains((object) key))
					return;
				KeyLevelSafeCache.S3CacheLock.Remove((object) key);
			}
		}
	}
}
