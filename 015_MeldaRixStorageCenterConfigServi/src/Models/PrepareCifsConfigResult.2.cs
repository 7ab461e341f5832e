/*
 * Outcome of preparing CIFS settings, with the prepared CIFSConfig attached to the base result.
 */
using MeldaRix.StorageCenter.Common.Configuration;

namespace MeldaRix.StorageCenter.ConfigService.BusinessLogic.Models
{
    public class PrepareCifsConfigResult : BaseActionResult
    {
        public CIFSConfig Config { get; set; }
    }
}
