/*
 * Returns a GUID string kept in a text file as an initialization vector. GetInitializationVector
 * uses the given folder, or the configured StorageLocation when none is passed. Under a static
 * lock it returns the trimmed first line of the file, or writes a new GUID when the file is
 * absent. Any exception is logged and gives an empty string.
 */
using System;
using System.IO;
using System.Linq;
using MeldaRix.Libraries.V6Compatibility;
using MeldaRix.StorageCenter.Common.Configuration;
using MeldaRix.Libraries.StorageCenter;

namespace StorageCenter
{
    public class InitializationVector
    {
        #region PRIVATE MEMBERS

        private const string GuidFileName = "RetrieveSC2SCKey.txt";

        /// <summary>
        /// One lock for all calls in the process keeps the check-then-create step from running
        /// twice.
        /// </summary>
        static readonly object initializationVectorLock = new();

        #endregion

        #region CONSTRUCTOR

        protected InitializationVector()
        {
        }

        #endregion

        #region PUBLIC METHODS
        public static bool IsFileExists(string guidFilePath)
        {
            if (File.Exists(guidFilePath))
            {
                return true;
            }

            return false;
        }

        public static string GetInitializationVector(string? _storageLoc = null)
        {
            //recover the iV from the location that given in the Config.


            var storageLoc = string.IsNullOrEmpty(_storageLoc) ? V6Config.Get<StorageCenterOptions>().StorageLocation : _storageLoc;

            string iV;
            try
            {
                string guidFilePath = Path.Combine(storageLoc, GuidFileName);

                InitializationVector initializationVector = new InitializationVector();

                // Without the lock, two threads could both find no file and each write and return
                // a different GUID.
                lock (initializationVectorLock)
                {
                    if (IsFileExists(guidFilePath))
                    {
                        // An empty file makes First throw, which the catch turns into an empty
                        // result.
                        iV = File.ReadLines(guidFilePath).First();
                        iV = iV.Trim();
                    }
                    else
                    {
                        iV = Guid.NewGuid().ToString();
                        File.WriteAllText(guidFilePath, iV);
                    }
                }

            }
            catch (Exception ex)
            {
                LogManager.WriteLog(LogLevel.High, LogMessageType.Error, $"InitializationVector::GetInitializationVector Exception: \n{ex.Message} \n{ex.StackTrace}");
                // Callers get an empty string rather than an exception, so they must check for it.
                iV = "";
            }

            return iV;
        }

        #endregion
    }
}
