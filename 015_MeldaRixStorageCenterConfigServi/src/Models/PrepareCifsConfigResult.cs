/*
 * Result of preparing a CIFS configuration, carrying the prepared CIFSConfig alongside the common
 * success, message and error code.
 */
using MeldaRix.Libraries.StorageCenter;
using MeldaRix.StorageCenter.Common;
using MeldaRix.StorageCenter.Common.Configuration;

namespace MeldaRix.StorageCenter.ConfigService.BusinessLogic.Models
{
    public class PrepareCifsConfigResult : BaseActionResult
    {
        public CIFSConfig Config { get; set; }
    }
}
