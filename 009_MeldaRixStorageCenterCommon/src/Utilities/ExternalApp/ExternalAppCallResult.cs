namespace MeldaRix.StorageCenter.Common.Utilities.ExternalApp;

/// <summary>
/// What an external program left behind: its exit code and both output streams.
/// </summary>
public class ExternalAppCallResult
{
    public ExternalAppCallResult(int exitCode, string output, string error)
    {
        ExitCode = exitCode;
        Output = output;
        Error = error;
    }

    public int ExitCode { get; }

    public string Output { get; }

    public string Error { get; }

    public override string ToString() => $"ExitCode: {ExitCode} StdOut: {Output} StdErr: {Error}";
}
