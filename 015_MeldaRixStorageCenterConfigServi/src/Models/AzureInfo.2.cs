/*
 * Holds an Azure storage account name, secret key and chosen container as plain settable strings.
 */
namespace MeldaRix.StorageCenter.ConfigService.BusinessLogic.Models
{
    public class AzureInfo
    {
        public string AccountName { get; set; }

        public string SecretKey { get; set; }

        public string ContainerName { get; set; }
    }
}
