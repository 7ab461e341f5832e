namespace MeldaRix.StorageCenter.Common.Utilities;

/// <summary>
/// Result of a setter that cannot fail: the assigned value converts to a successful result, so a
/// setter can return its assignment and be passed wherever a CallResult is expected.
/// </summary>
public sealed class VoidCallResult : CallResult
{
    private VoidCallResult() : base(true)
    {
    }

    private static VoidCallResult Done() => new();

    public static implicit operator VoidCallResult(string? _) => Done();
    public static implicit operator VoidCallResult(bool _) => Done();
    public static implicit operator VoidCallResult(bool? _) => Done();
    public static implicit operator VoidCallResult(int _) => Done();
    public static implicit operator VoidCallResult(int? _) => Done();
    public static implicit operator VoidCallResult(long _) => Done();
    public static implicit operator VoidCallResult(DateTime _) => Done();
    public static implicit operator VoidCallResult(DateTime? _) => Done();
    public static implicit operator VoidCallResult(DateTimeOffset _) => Done();
    public static implicit operator VoidCallResult(DateTimeOffset? _) => Done();
    public static implicit operator VoidCallResult(TimeSpan _) => Done();
    public static implicit operator VoidCallResult(TimeSpan? _) => Done();
    public static implicit operator VoidCallResult(Uri? _) => Done();
    public static implicit operator VoidCallResult(Enum? _) => Done();
}
