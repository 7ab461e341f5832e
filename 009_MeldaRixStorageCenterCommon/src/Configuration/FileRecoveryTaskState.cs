/*
 * Adds nothing to ComponentStateBase beyond its SchemaVersion.
 */
namespace MeldaRix.StorageCenter.Common.Configuration;

public class FileRecoveryTaskState : ComponentStateBase
{
}
