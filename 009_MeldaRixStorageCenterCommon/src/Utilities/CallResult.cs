namespace MeldaRix.StorageCenter.Common.Utilities;

/// <summary>
/// Outcome of a call: success, or failure with the messages gathered and the exception that caused
/// it. Converts to bool, so a result can be tested directly.
/// </summary>
public class CallResult
{
    private readonly List<string> _failures = new();

    protected CallResult(bool isSuccess, string? failureMessage = null, Exception? exception = null)
    {
        IsSuccess = isSuccess;
        Exception = exception;

        if (failureMessage != null)
            _failures.Add(failureMessage);
    }

    public bool IsSuccess { get; private set; }

    public Exception? Exception { get; private set; }

    /// <summary>
    /// All failure messages, one per line; null when none was added.
    /// </summary>
    public string? FailureMessage => _failures.Count == 0 ? null : string.Join(Environment.NewLine, _failures);

    public static CallResult Success() => new(true);

    public static CallResult<T> Success<T>(T result) => new(true, result);

    public static CallResult Fail(string message, Exception? exception = null) => new(false, message, exception);

    public static CallResult<T> Fail<T>(string message, Exception? exception = null) => new(false, default!, message, exception);

    /// <summary>
    /// Starts as a success that AddFailure can turn into a failure.
    /// </summary>
    public static CallResult AssumeSuccess() => new(true);

    public static CallResult<T> AssumeSuccess<T>() => new(true, default!);

    public void AddFailure(string message, Exception? exception = null)
    {
        IsSuccess = false;
        _failures.Add(message);
        Exception ??= exception;
    }

    /// <summary>
    /// Succeeds when every result succeeded; otherwise fails with all their messages and the first
    /// exception.
    /// </summary>
    public static CallResult Eval(params CallResult[] results)
    {
        var result = AssumeSuccess();

        foreach (var r in results.Where(x => !x.IsSuccess))
        {
            result.IsSuccess = false;
            result._failures.AddRange(r._failures);
            result.Exception ??= r.Exception;
        }

        return result;
    }

    public static implicit operator bool(CallResult result) => result.IsSuccess;

    public override string ToString() =>
        IsSuccess ? "Success" : $"Failure: {FailureMessage}{(Exception != null ? $" ({Exception.Message})" : "")}";
}

/// <summary>
/// A call result carrying a value.
/// </summary>
public class CallResult<T> : CallResult
{
    internal CallResult(bool isSuccess, T result, string? failureMessage = null, Exception? exception = null)
        : base(isSuccess, failureMessage, exception)
    {
        Result = result;
    }

    public T Result { get; private set; }

    public void AddResult(T result) => Result = result;

    public static implicit operator T(CallResult<T> result) => result.Result;

    public override string ToString() => IsSuccess ? $"Success: {Result}" : base.ToString();
}
