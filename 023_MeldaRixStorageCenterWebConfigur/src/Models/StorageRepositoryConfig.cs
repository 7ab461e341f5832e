/*
 * Holds where data is stored and the credentials for that location, together with the encryption
 * flag and the settings of every attached service.
 */
using System.ComponentModel.DataAnnotations;

namespace MeldaRix.StorageCenter.Web.Configuration.Models
{
    /// <summary>
    /// Config for location to store data.
    /// </summary>
    public class StorageRepositoryConfig
    {
        [DataType(DataType.Text)]
        public string Location { get; set; }

        [DataType(DataType.Text)]
        public string UserName { get; set; }

        [DataType(DataType.Password)]
        public string Password { get; set; }

        public bool EnableEncryption { get; set; }

        /// <summary>
        /// Every nested service and provider config starts as a default instance. This lets
        /// AdminModel's Check methods walk these paths without null checks. Only the Amazon or
        /// Azure block matching SelectedStorageProviderType is acted on.
        /// </summary>
        public ServiceIntegration DLPService { get; set; } = new ServiceIntegration();

        public ServiceIntegration AntivirusService { get; set; } = new ServiceIntegration();

        public OfficeOnlinePreviewIntergation OfficeOnlinePreviewService { get; set; } = new OfficeOnlinePreviewIntergation();

        public AmazonConfig AmazonConfig { get; set; } = new AmazonConfig();

        public AzureConfig AzureConfig { get; set; } = new AzureConfig();
    }
}
