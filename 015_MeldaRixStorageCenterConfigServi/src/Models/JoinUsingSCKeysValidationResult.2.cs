/*
 * Outcome of a join-by-keys validation, carrying a TestKey string alongside the base result
 * fields.
 */
namespace MeldaRix.StorageCenter.ConfigService.BusinessLogic.Models
{
    public class JoinUsingSCKeysValidationResult : BaseActionResult
    {
        public string TestKey { get; set; }
    }
}
