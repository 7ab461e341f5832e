/*
 * Wraps an outcome with optional data of type T.
 */
using MeldaRix.StorageCenter.CheckInCheckOutService.Models.Enums;

namespace MeldaRix.StorageCenter.CheckInCheckOutService.Models;

public class Response<T>
{
    public required bool Success { get; set; }
    public T? Data { get; set; }
    /// <summary>
    /// Left unset, this reads as Success, the enum's zero value, even when Success is false.
    /// </summary>
    public CicoStatusCode CicoStatusCode { get; set; }
    public string? ErrorMessage { get; set; }
}
