/*
 * Result of an Azure credential check, carrying the container names listed.
 */
using System.Collections.Generic;

namespace MeldaRix.StorageCenter.ConfigService.BusinessLogic.Models
{
    public class AzureCredentialsValidationResult : BaseActionResult
    {
        public List<string> ContainerNames { get; set; }
    }
}
