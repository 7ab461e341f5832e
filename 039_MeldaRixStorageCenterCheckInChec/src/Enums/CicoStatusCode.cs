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
    LockedByDifferentUser,
    /// <summary>
    /// A folder operation may not release the folder's locks: one of them is held by another user.
    /// The service's manager reports it as Unauthorized and the connector reads it as
    /// FileAlreadyLockedByDifferentUser: one outcome under three names.
    /// </summary>
    ReleaseLocksPermissionDenied,
    OperationFailed,
    OperationNotRequired,
    ParameterError,
    Unauthorized = ReleaseLocksPermissionDenied,
    FileAlreadyLockedByDifferentUser = ReleaseLocksPermissionDenied
}
