/*
 * Holds the Azure account name, access key and container name, plus a Request whose DoRequest flag
 * asks the admin page to validate them.
 */
using System.ComponentModel.DataAnnotations;

namespace MeldaRix.StorageCenter.Web.Configuration.Models
{
    public class AzureConfig
    {
        [DataType(DataType.Text)]
        public string? AccountName { get; set; }

        [DataType(DataType.Password)]
        public string? AccessKey { get; set; }

        [DataType(DataType.Text)]
        public string? ContainerName { get; set; }

        public ServiceRequestBase Request { get; set; } = new ServiceRequestBase();
    }
}
