namespace MeldaRix.StorageCenter.Common.Configuration;

/// <summary>
/// Base class for *State-classes. Provides one initialized property:
///  * schema version: set to the version number of the class so that the version number is written to the file when
///    serializing it.
/// </summary>
public class ComponentStateBase
{
    /// <summary>
    /// This property is also written when serializing the base class itself!!! Use at least v6.0.0 as the first version.
    /// </summary>
    public string SchemaVersion { get; init; } = "v6.0.0";
}
