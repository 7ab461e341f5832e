/*
 * Common outcome of an action: a success flag, a user-facing message and an error code, which
 * defaults to None.
 */
namespace MeldaRix.StorageCenter.ConfigService.BusinessLogic.Models
{
    public class BaseActionResult
    {
        public bool IsSuccess { get; set; }

        public string Message { get; set; }

        public ErrorCodes ErrorCode { get; set; }
    }
}
