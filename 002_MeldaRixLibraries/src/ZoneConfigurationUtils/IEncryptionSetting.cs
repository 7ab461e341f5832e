/*
 * Contract for saving, optionally at a storage location, and reading the encryption switch.
 */
namespace MeldaRix.Libraries.ZoneConfigurationUtils
{
    public interface IEncryptionSetting
    {
        bool SaveEncryptionSetting (bool enableEncryption, string storageLoc = null);
        bool IsEncryptionEnabled ();
    }
}
