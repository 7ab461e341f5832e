namespace MeldaRix.StorageCenter.Common.Configuration;

/// <summary>
/// How the WOPI site treats a token of the wrong kind for the endpoint: Off admits without checking, Monitor counts and
/// logs a mismatch but admits, Enforce rejects it.
/// </summary>
public enum TokenTypeGateMode
{
    Off,
    Monitor,
    Enforce
}

/// <summary>
/// How the WOPI site treats a file token that is not bound to the requested file (Off, Monitor, Enforce as above).
/// </summary>
public enum FileTokenBindingMode
{
    Off,
    Monitor,
    Enforce
}

/// <summary>
/// How the WOPI site treats a partial token that is not bound to its container; this check cannot be turned off.
/// </summary>
public enum PartialTokenBindingMode
{
    Monitor,
    Enforce
}
