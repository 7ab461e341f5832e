/*
 * Outcome of checking storage parameters, which also returns the storage user name, password and a
 * temp-data string.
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
