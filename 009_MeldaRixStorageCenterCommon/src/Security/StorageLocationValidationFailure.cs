/*
 * Reasons a storage location can be rejected; None is the enum's default value.
 */
namespace MeldaRix.StorageCenter.Common.Security;

public enum StorageLocationValidationFailure
{
    None,
    Empty,
    InvalidPath,
    UnsupportedPath,
    UnableToResolve,
    ReparsePoint,
    ProtectedPathOverlap
}
