/*
 * Returned by GetAzureContainerList: the base result fields plus the container names found.
 */
using System.Collections.Generic;

namespace MeldaRix.StorageCenter.ConfigService.BusinessLogic.Models
{
    public class AzureCredentialsValidationResult : BaseActionResult
    {
        public List<string> ContainerNames { get; set; }
    }
}
