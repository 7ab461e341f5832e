/*
 * Declares no members; all heartbeat task settings come from ServiceTaskOptionsBase.
 */
namespace MeldaRix.StorageCenter.Common.Configuration;

public class CicoHeartbeatServiceTaskOptions : ServiceTaskOptionsBase
{
}
