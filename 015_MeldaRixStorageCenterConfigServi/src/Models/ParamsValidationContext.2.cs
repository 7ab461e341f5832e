/*
 * Bundles the switches and addresses that a parameter check reads. It records which storage and
 * connector kinds are on, whether a zone is being created, and the host, external, queue,
 * allow-list and OWA URL strings. Unset values default to false or null.
 */
namespace MeldaRix.StorageCenter.ConfigService.BusinessLogic.Models
{
    public class ParamsValidationContext
    {
        public bool IsStorageCenterEnabled { get; set; }

        public bool IsAzureEnabled { get; set; }

        public bool IsS3Enabled { get; set; }

        public bool IsCifsEnabled { get; set; }

        public bool IsSPEnabled { get; set; }

        public bool IsFilePreviewingEnabled { get; set; }

        public bool CreateZone { get; set; }

        public string Hostname { get; set; }

        public string ExtAddress { get; set; }

        public string QSdkAddress { get; set; }

        public string WhiteList { get; set; }

        public bool OwaWopi { get; set; }

        public string OwaUrl { get; set; }
    }
}
