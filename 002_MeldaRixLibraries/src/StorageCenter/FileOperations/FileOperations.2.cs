using Newtonsoft.Json;
using CommonUtils = MeldaRix.Libraries.Common.SafeJsonConverter;
using System.IO;


namespace MeldaRix.Libraries.StorageCenter.FileOperations
{
    /// <summary> 
    /// Class for File read and write
    /// </summary>
    public class FileOperations : IFileOperations
    {
        /// <summary> 
        /// Function to write into file
        /// </summary>
        /// <param name="filePath"> 
        /// Path of the file to write
        /// </param>
        /// <param name="item"> 
        /// Object serialized as JSON into the file
        /// </param>

        public void WriteFile(string filePath, object item)
        {
            // Creates or overwrites the file, then writes the JSON followed by a line break.
            using (StreamWriter outputFile = new StreamWriter(filePath))
            {
                outputFile.WriteLine(CommonUtils.Serialize(item));
                outputFile.Close();
            }
        }

        /// <summary> 
        /// Function to Read the file
        /// </summary>
        /// <param name="filePath"> 
        /// Path of the JSON file to read
        /// </param>

        public T ReadFile<T>(string filePath)
        {
            T cacheCenterSettings;
            using (StreamReader inputfile = new StreamReader(filePath))
            {

                // Reads the whole file as one JSON text and converts it to T with the same
                // converter that WriteFile uses.
                cacheCenterSettings = CommonUtils.Deserialize<T>(inputfile.ReadToEnd());
                inputfile.Close();
            }

            return cacheCenterSettings;
        }

    }

}
