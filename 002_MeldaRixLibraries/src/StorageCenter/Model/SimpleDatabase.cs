/*
 * Holds string key/value pairs in memory and saves or loads them as a binary file: a
 * "SimpleDatabase1" header, the pair count, then each key followed by its value. Instances come
 * only from FromDisk or FromDiskOrMakeNew, because the constructor is private. A static lock
 * shared by all instances serializes file reads and writes within the process; the table itself is
 * not locked.
 */
using System;
using System.Collections;
using System.IO;

namespace MeldaRix.Libraries.StorageCenter.Model
{
    public class SimpleDatabase
    {
        /// <summary>
        /// Shared by every instance, so saving one file waits for a read of any other file to
        /// finish.
        /// </summary>
        private static object writeLock = new object();

        private Hashtable data;

        private SimpleDatabase()
        {
            data = new Hashtable();
        } // SimpleDatabase

        /// <summary>
        /// A missing key reads as an empty string, so a stored empty value and a missing key look
        /// the same. Setting a key adds it or replaces its value.
        /// </summary>
        public string this[string key]
        {
            get
            {
                if (data.ContainsKey(key))
                    return (string)data[key];

                return "";
            }
            set { data[key] = value;}
        }
        /// <summary>
        /// Returns a copy of the keys, so callers can change the table while walking the array.
        /// </summary>
        public string[] AllKeys
        {
            get
            {
                string[] all = new string[data.Count];
                data.Keys.CopyTo(all, 0);
                return all;
            }
        }

        public void Remove(string key)
        {
            if (data.ContainsKey(key))
                data.Remove(key);
        }

        public int Count
        {
            get { return data.Count; }
        }

        public bool ContainsKey(string key)
        {
            return data.ContainsKey(key);
        }

        public static bool FileExists(string filename)
        {
            return File.Exists(filename);
        }

        /// <summary>
        /// A missing file gives an empty table; an existing file that cannot be opened or lacks the
        /// header throws.
        /// </summary>
        public static SimpleDatabase FromDiskOrMakeNew(string filename)
        {
            if (FileExists(filename))
                return FromDisk(filename);

            return new SimpleDatabase();
        }

        public static SimpleDatabase FromDisk(string filename)
        {
            SimpleDatabase d = new SimpleDatabase();

            byte[] bytes;
            // Only the file read is locked; parsing happens after the lock is released.
            lock (writeLock)
            {
                FileStream fs = new FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.Read);
                // copy it into a byte[]
                bytes = new byte[(int)fs.Length];
                fs.Read(bytes, 0, bytes.Length);
                fs.Close();
            }
            SerializationReader reader = new SerializationReader(bytes);

            // are we the right version?
            if (reader.ReadString() != "SimpleDatabase1")
                throw new ApplicationException("Header not present");

            // Pairs are read in the order they were written, and Hashtable.Add throws if the file
            // repeats a key.
            int count = reader.ReadInt32();
            for (int i = 0; i < count; i++)
            {
                // read the string values
                string key = reader.ReadString();
                string value = reader.ReadString();
                // add them to hash
                d.data.Add(key, value);
            }
            return d;

        }

        /// <summary>
        /// Builds the whole buffer before taking the lock, so the file is held only for the write.
        /// FileMode.Create truncates any existing file.
        /// </summary>
        public void ToDisk(string filename)
        {
            SerializationWriter w = new SerializationWriter();

            // write out a header first
            w.Write("SimpleDatabase1");
            // write the # of strings coming
            w.Write(data.Count);
            // write each string in the hashtable
            foreach (string key in data.Keys)
            {
                w.Write(key);
                w.Write((string)data[key]);
            }
            var buffer = w.ToArray();

            lock (writeLock)
            {
                // open the file to write
                FileStream fs = new FileStream(filename, FileMode.Create, FileAccess.ReadWrite, FileShare.None);
                // write out the strings
                fs.Write(buffer, 0, buffer.Length);
                fs.Close();
            }
        }
    } // Class SimpleDatabase
}
