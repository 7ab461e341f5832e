/*
 * Outcome of a save. It extends the base result with the resulting connector switches, external
 * address, storage credentials, primary config-server details, storage center id, OWA URL and zone
 * name, with the credentials held as plain strings.
 */
namespace MeldaRix.StorageCenter.ConfigService.BusinessLogic.Models
{
    public class SaveResult : BaseActionResult
    {
        public bool IsCifsEnabled { get; set; }

        public bool IsSPEnabled { get; set; }

        public string ExtAddress { get; set; }

        public bool IsStorageCenterEnabled { get; set; }

        public bool IsPrimaryConfigServer { get; set; }

        public string StorageUserName { get; set; }

        public string StoragePassword { get; set; }

        public string StorageLocation { get; set; }

        public string PrimaryCS { get; set; }

        public string StorageCenterId { get; set; }

        public string OwaUrl { get; set; }

        public string ZoneName { get; set; }
    }
}
