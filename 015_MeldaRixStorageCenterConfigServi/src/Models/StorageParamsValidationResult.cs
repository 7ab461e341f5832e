/*
 * Result of validating storage parameters, carrying a share user name, a password and temp data.
 */
namespace MeldaRix.StorageCenter.ConfigService.BusinessLogic.Models
{
    public class StorageParamsValidationResult : BaseActionResult
    {
        public string StorageUserName { get; set; }
        public string StoragePassword { get; set; }
        public string StorageTempData { get; set; }
    }
}
