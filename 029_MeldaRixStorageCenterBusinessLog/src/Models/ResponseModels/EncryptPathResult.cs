/*
 * Result type with a string value, created through the base factory methods.
 */
namespace MeldaRix.StorageCenter.BusinessLogic.Models.ResponseModels;

public class EncryptPathResult : BaseActionResult<string, EncryptPathResult>
{
}
