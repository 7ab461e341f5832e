/*
 * Holds the fixed lock lifetime, in hours, used to compute expirations.
 */
namespace MeldaRix.StorageCenter.CheckInCheckOutService.Models.Constants;

public static class CicoConstants
{
    public const int LOCK_EXPIRATION_DURATION_IN_HOURS = 24;
}
