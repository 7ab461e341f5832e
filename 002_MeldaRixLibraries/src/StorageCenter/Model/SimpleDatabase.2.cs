/*
 * Holds a string-to-string map in memory and can load it from or save it to a binary file.
 * Instances come only from FromDisk or FromDiskOrMakeNew, because the constructor is private. The
 * file holds the header "SimpleDatabase1", then an Int32 entry count, then each key followed by
 * its value.
 */
using System;
using System.Collections;
using System.IO;

namespace MeldaRix.Libraries.StorageCenter.Model
{
    public class SimpleDatabase
    {
        private Hashtable data;
        private SimpleDatabase()
        {
            data = new Hashtable();
        }

        public string this[string key]
        {
            // A missing key reads as an empty string rather than throwing, so callers cannot tell
            // an absent key from one stored with an empty value.
            get
            {
                if (data.ContainsKey(key))
                    return (string)data[key];
                else
                    return "";
            }
            set
            {
                data[key] = value;
            }
        }

        /// <summary>
        /// Returns a new array each time, in the Hashtable's own order rather than sorted.
        /// </summary>
        public string[] AllKeys
        {
            get
            {
                string[] r = new string[data.Count];
                data.Keys.CopyTo(r, 0);
                return r;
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
        public static SimpleDatabase FromDiskOrMakeNew(string filename)
        {
            if (FileExists(filename))
                return FromDisk(filename);
            else
                return new SimpleDatabase();
        }

        public static SimpleDatabase FromDisk(string filename)
        {
            SimpleDatabase result = new SimpleDatabase();
            byte[] raw;
            lock (writeLock)
            {
                FileStream fs = new FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.Read);
                raw = new byte[(int)fs.Length];
                fs.Read(raw, 0, raw.Length);
                fs.Close();
            }

            SerializationReader reader = new SerializationReader(raw);
            string header = reader.ReadString();
            // A file without the expected header is rejected before any entries are read.
            if (header != "SimpleDatabase1")
                throw new ApplicationException("Header not present");

            int count = reader.ReadInt32();
            for (int c = 0; c < count; c++)
            {
                string key = reader.ReadString();
                string value = reader.ReadString();
                // Hashtable.Add throws if the file repeats a key.
                result.data.Add(key, value);
            }
            return result;

        }
        public void ToDisk(String filename)
        {

            // Serialization happens before the lock is taken, so only the file write itself is
            // serialized across threads.
            SerializationWriter writer = new SerializationWriter();
            writer.Write("SimpleDatabase1");
            writer.Write(data.Count);
            foreach (string s in data.Keys)
            {
                writer.Write(s);
                writer.Write((string)data[s]);
            }
            byte[] raw = writer.ToArray();

            lock (writeLock)
            {
                // FileMode.Create replaces any existing file, and FileShare.None keeps other
                // handles out while the write is in progress.
                FileStream fs = new FileStream(filename, FileMode.Create, FileAccess.ReadWrite, FileShare.None);
                fs.Write(raw, 0, raw.Length);
                fs.Close();
            }

        }
        /// <summary>
        /// A single static lock is shared by every instance, so reads and writes of any file
        /// through this class never overlap within the process.
        /// </summary>
        static object writeLock = new object();
    }                                                 
}
