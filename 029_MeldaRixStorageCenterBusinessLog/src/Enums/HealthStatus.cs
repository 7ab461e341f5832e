/*
 * Health levels from 1 (healthy) to 5 (disabled), each tagged with a ColorLabel text that gives
 * its display color name.
 */
using MeldaRix.StorageCenter.BusinessLogic.Attributes;

namespace MeldaRix.StorageCenter.BusinessLogic.Enums
{
    public enum HealthStatus
    {
        [ColorLabel("green")]
        Healthy = 1,
        [ColorLabel("yellow")]
        Caution = 2,
        [ColorLabel("orange")]
        Warning = 3,
        [ColorLabel("red")]
        Offline = 4,
        [ColorLabel("disabled")]
        Disabled = 5
    }
}
