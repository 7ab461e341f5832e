/*
 * Result types with a success flag and a message. The generic form adds a typed value and
 * factories that build the concrete subclass through its self-referencing type parameter.
 */
using System.Diagnostics.CodeAnalysis;

namespace MeldaRix.StorageCenter.BusinessLogic.Models.ResponseModels;

public class BaseActionResult
{
    public bool IsSuccess { get; init; }
    public string Message { get; init; }
}

public class BaseActionResult<T, TType> : BaseActionResult
    where TType : BaseActionResult<T, TType>, new()
{
    public T Value { get; init; }

    /// <summary>
    /// An error result leaves Value at its default, and a success result leaves Message null.
    /// </summary>
    public static TType CreateErrorResult(string message)
    {
        return new TType
        {
            IsSuccess = false,
            Message = message
        };
    }

    public static TType CreateSuccessResult(T value)
    {
        return new TType
        {
            IsSuccess = true,
            Value = value
        };
    }
}
