/*
 * Contract for writing one configuration key, with three retries by default.
 */
namespace EncryptionService
{
    public interface IUtils
    {
        bool SetConfigValues(string keyName, string value, string storageLocation, string fileName, int RetryAttempt = 3);
    }
}
