/*
 * Keeps file encryption keys in a thread-safe in-memory map keyed by id. The map is static, so
 * every caller in the process shares it, and keys last only as long as the process.
 */
using System;
using StorageCenter.EncryptionLibrary.Model;
using System.Collections.Concurrent;

namespace StorageCenter.EncryptionLibrary
{
    public static class EncryptionKeysStore
    {
        private static readonly ConcurrentDictionary<string, FileEncryptionKey> _store = new ConcurrentDictionary<string, FileEncryptionKey>();

        /// <summary>
        /// Throws ArgumentOutOfRangeException instead of returning null for an unknown id, so call
        /// ContainsKey first when a key may be absent.
        /// </summary>
        public static FileEncryptionKey LoadKey(string id)
        {
            if (_store.TryGetValue(id, out var key))
            {
                return key;
            }
            else
            {
                throw new ArgumentOutOfRangeException($"Encryption key {id} not found");
            }
        }

        /// <summary>
        /// Adds a new key, or replaces any key already stored under the same id.
        /// </summary>
        public static void SaveKey(string id, FileEncryptionKey key)
        {
            _store.AddOrUpdate(id, key, (i, k) => key);
        }

        /// <summary>
        /// Removing an id that is not stored does nothing.
        /// </summary>
        public static void RemoveKey(string id)
        {
            _store.TryRemove(id, out var key);
        }

        public static bool ContainsKey(string id)
        {
            return _store.ContainsKey(id);
        }
    }
}
