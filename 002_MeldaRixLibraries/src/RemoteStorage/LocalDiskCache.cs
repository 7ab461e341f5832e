using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace MeldaRix.Libraries.RemoteStorage
{
    public interface ILocalDiskCache
    {
        /// <summary>
        /// The text stored under key, or null when there is none.
        /// </summary>
        string Get(string key);

        void Save(string key, string value);
    }

    /// <summary>
    /// Small text records kept as files in one folder, one file per key (named by the key's
    /// SHA-256, so any key is a safe file name).
    /// </summary>
    public class LocalDiskCache : ILocalDiskCache
    {
        private readonly string _directory;

        public LocalDiskCache(string directory)
        {
            if (string.IsNullOrEmpty(directory))
            {
                throw new ArgumentNullException(nameof(directory));
            }
            _directory = directory;
        }

        public string Get(string key)
        {
            var path = PathFor(key);
            return File.Exists(path) ? File.ReadAllText(path, Encoding.UTF8) : null;
        }

        public void Save(string key, string value)
        {
            Directory.CreateDirectory(_directory);
            var path = PathFor(key);
            // Written beside the record and moved over it, so a reader never sees half a record.
            var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            File.WriteAllText(temp, value ?? string.Empty, Encoding.UTF8);
            if (File.Exists(path))
            {
                File.Delete(path);
            }
            File.Move(temp, path);
        }

        private string PathFor(string key)
        {
            using (var sha = SHA256.Create())
            {
                var hash = sha.ComputeHash(Encoding.UTF8.GetBytes(key ?? string.Empty));
                var name = new StringBuilder(hash.Length * 2);
                foreach (var b in hash)
                {
                    name.Append(b.ToString("x2"));
                }
                return Path.Combine(_directory, name.ToString());
            }
        }
    }
}
