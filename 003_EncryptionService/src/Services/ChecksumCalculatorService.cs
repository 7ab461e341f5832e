/*
 * Computes a SHA-256 checksum of a file's contents and returns it as a hex string.
 */
using EncryptionService.Wrappers;
using System;
using System.IO;
using System.Security.Cryptography;
using MeldaRix.Libraries.StorageCenter;

namespace EncryptionService.Services
{
    public class ChecksumCalculatorService : IChecksumCalculatorService
    {
        private const int BufferSize = 1048576; //1MB

        public string CalculateChecksum(string filePath)
        {
            using (BufferedStream bufferedStream = new BufferedStream(File.OpenRead(filePath), BufferSize))
            {
                SHA256Managed sha = new SHA256Managed();
                byte[] checksum = sha.ComputeHash(bufferedStream);
                // BitConverter gives dash-separated uppercase pairs such as "0A-1B". Removing the
                // dashes yields a 64-character hex string for the 32-byte hash.
                return BitConverter.ToString(checksum).Replace("-", string.Empty);
            }
        }
    }
}
