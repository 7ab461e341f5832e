/*
 * Adds nothing to the shared task options: enable flag, period, log suppression.
 */
namespace MeldaRix.StorageCenter.Common.Configuration
{
    public class FileRecoveryTaskOptions : ServiceTaskOptionsBase
    {
    }
}
