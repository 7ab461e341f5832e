using System;
using System.Collections;

namespace MeldaRix.Api.Common
{
	/// <summary>
	/// Locks critical bits with out locking the whole table.
	/// </summary>
	public class KeyLevelSafeCache
	{
		/// <summary>
		/// One table for the whole process, so two keys that are equal as strings get the same
		/// locker object in every request.
		/// </summary>
		private static readonly IDictionary S3CacheLock = new Hashtable();

		/// <summary>
		/// Returns the locker object as table key levels
		/// </summary>
		/// <param name="key"></param>
		/// <returns></returns>
		public static object ObtainLockerFor(String key)
		{
			// double lock pattern to avoid unnecessary lock when it is safe
			if (!S3CacheLock.Contains(key))
			{
				// The unlocked check only skips the lock; this second check under the lock stops
				// two threads from both adding the key, since Hashtable.Add throws on a duplicate.
				lock (S3CacheLock)
				{
					if (!S3CacheLock.Contains(key))
					{
						S3CacheLock.Add(key, new Object());
					}
				}
			}
			// Read after the lock is released, so this can return null if RemoveLockerFor ran in
			// between.
			return S3CacheLock[key];
		}

		public static void RemoveLockerFor(string key)
		{
			//Lock when manipulating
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
}
