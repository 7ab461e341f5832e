namespace MeldaRix.StorageCenter.ConfigService.BusinessLogic.Models
{
    /// <summary>
    /// ErrorCode stays None unless it is set, and Message is null on a plain success.
    /// </summary>
    public class BaseActionResult
    {
        /// <summary>
        /// Result of the operation
        /// </summary>
        public bool IsSuccess { get; set; }

        /// <summary>
        /// Status message or user error description in case of error
        /// </summary>
        public string Message { get; set; }

        /// <summary>
        /// Error code in case of error
        /// </summary>
        public ErrorCodes ErrorCode { get; set; }
    }
}
