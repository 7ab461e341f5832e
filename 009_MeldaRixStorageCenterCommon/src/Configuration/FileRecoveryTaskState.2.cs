/*
 * Declares no members of its own beyond what ComponentStateBase provides.
 */
namespace MeldaRix.StorageCenter.Common.Configuration
{
    public class FileRecoveryTaskState : ComponentStateBase
    {
    }
}
