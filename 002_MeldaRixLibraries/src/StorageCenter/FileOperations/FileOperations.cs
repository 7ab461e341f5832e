/*
 * Writes an object to a file as one line of JSON, replacing any existing content, and reads a file
 * back into a given type through SafeJsonConverter.
 */
using System.IO;
using Newtonsoft.Json;
using MeldaRix.Libraries.Common;

namespace MeldaRix.Libraries.StorageCenter.FileOperations
{
    public class FileOperations : IFileOperations
    {
        public void WriteFile(string filePath, object item)
        {
            using (StreamWriter streamWrite = new StreamWriter(filePath))
            {
                streamWrite.WriteLine(SafeJsonConverter.Serialize(item, Formatting.None));
                streamWrite.Close();
            }
        }

        /// <summary>
        /// Reads the whole file, including the trailing newline WriteFile adds, before
        /// deserializing.
        /// </summary>
        public T ReadFile<T>(string filePath)
        {
            T item;
            using (StreamReader streamRead = new StreamReader(filePath))
            {
                item = SafeJsonConverter.Deserialize<T>(streamRead.ReadToEnd());
                streamRead.Close();
            }
            return item;
        }
    }
}
