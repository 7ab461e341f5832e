using System.Collections;

namespace MeldaRix.Api.Common
{
	public class KeyLevelSafeCache
	{
		private static readonly IDictionary S3CacheLock;

		static KeyLevelSafeCache() => KeyLevelSafeCache.S3CacheLock = (IDictionary) new Hashtable();

		public static object ObtainLockerFor(string key)
		{
			if (!KeyLevelSafeCache.S3CacheLock.Contains((object) key))
			{
				lock (KeyLevelSafeCache.S3CacheLock)
				{
					// Checked again under the lock because another caller may have added the key
					// after the unlocked check. Without this, a second Add on the same key would
					// throw.
					if (!KeyLevelSafeCache.S3CacheLock.Contains((object) key))
						KeyLevelSafeCache.S3CacheLock.Add((object) key, new object());
				}
			}
			return KeyLevelSafeCache.S3CacheLock[(object) key];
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
