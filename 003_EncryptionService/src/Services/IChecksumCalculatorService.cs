/*
 * Declares computing a checksum for the file at a given path, returned as a string.
 */
namespace EncryptionService.Services
{
    public interface IChecksumCalculatorService
    {
        string CalculateChecksum(string filePath);
    }
}
