/*
 * Describes an external service by URL and enable flag. AdminModel runs a connection test only
 * when IsEnabled and DoRequest are both true, and then clears DoRequest.
 */
using MeldaRix.StorageCenter.Common.Configuration;
using System.ComponentModel.DataAnnotations;

namespace MeldaRix.StorageCenter.Web.Configuration.Models
{
    public class ServiceIntegration
    {
        [DataType(DataType.Text)]
        public string URL { get; set; }
        public bool IsEnabled { get; set; }
        // used to request testing connection
        public bool DoRequest { get; set; }
        /// <summary>
        /// Starts as an empty status object, so it is not null after construction.
        /// </summary>
        public ICAPRequestStatus RequestStatus { get; set; } = new ICAPRequestStatus();
    }
}
