/*
 * Result of validating a join with SC keys, carrying a test key.
 */
namespace MeldaRix.StorageCenter.ConfigService.BusinessLogic.Models
{
    public class JoinUsingSCKeysValidationResult : BaseActionResult
    {
        public string TestKey { get; set; }

    }
}
