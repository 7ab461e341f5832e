namespace MeldaRix.StorageCenter.CheckInCheckOutService.Models.Enums;

public enum CicoStatusCode
{
    /// <summary>
    /// Success is the default value, so an unset status code reads as Success.
    /// </summary>
    Success,
    GeneralFailure,
    DirectoryMissing,
    EmptyParameterPassed,
    LockedByDifferentUser
}
