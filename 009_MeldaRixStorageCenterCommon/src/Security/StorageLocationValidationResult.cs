/*
 * Describes the outcome of checking a storage location: a failure kind, where None means valid, a
 * flag for resolving with limited access, and an optional diagnostic. The private constructor
 * makes Fail and Success the only ways to create a result, and Fail always sets limited access to
 * false. Message maps each known failure to fixed text and falls back to the enum name for any
 * other value.
 */
namespace MeldaRix.StorageCenter.Common.Security;

/// <summary>
/// Outcome of a storage-location check. The diagnostic is built only when it is read.
/// </summary>
public sealed class StorageLocationValidationResult
{
    /// <summary>
    /// Held as a delegate, so the diagnostic text costs nothing unless Diagnostic is read. Each
    /// read calls it again without caching, and Diagnostic is null when no delegate was given.
    /// </summary>
    private readonly Func<string>? _diagnostic;

    private StorageLocationValidationResult(StorageLocationValidationFailure failure, bool limitedAccess, Func<string>? diagnostic)
    {
        Failure = failure;
        ResolvedWithLimitedAccess = limitedAccess;
        _diagnostic = diagnostic;
    }

    public StorageLocationValidationFailure Failure { get; }

    public bool IsValid => Failure == StorageLocationValidationFailure.None;

    /// <summary>
    /// The location was resolved although the service identity could not read all of it (a
    /// remote share that only its own credentials open).
    /// </summary>
    public bool ResolvedWithLimitedAccess { get; }

    public string? Diagnostic => _diagnostic?.Invoke();

    public string Message => Failure switch
    {
        StorageLocationValidationFailure.None => "The storage location is valid.",
        StorageLocationValidationFailure.Empty => "The storage location is empty.",
        StorageLocationValidationFailure.InvalidPath => "The storage location is not a valid absolute path.",
        StorageLocationValidationFailure.UnsupportedPath => "The storage location uses an unsupported path form (device path, alias name or alternate data stream).",
        StorageLocationValidationFailure.UnableToResolve => "The storage location could not be resolved.",
        StorageLocationValidationFailure.ReparsePoint => "The storage location contains a junction, symbolic link or other reparse point.",
        StorageLocationValidationFailure.ProtectedPathOverlap => "The storage location overlaps a protected system or application folder.",
        _ => Failure.ToString()
    };

    public static StorageLocationValidationResult Fail(StorageLocationValidationFailure failure, Func<string>? diagnostic = null) =>
        new(failure, false, diagnostic);

    public static StorageLocationValidationResult Success(bool limitedAccess, Func<string>? diagnostic = null) =>
        new(StorageLocationValidationFailure.None, limitedAccess, diagnostic);

    /// <summary>
    /// Returns Message, so interpolating or logging a result shows the readable text.
    /// </summary>
    public override string ToString() => Message;
}
