/*
 * Holds an Azure storage account name, its secret key and a container name.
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
