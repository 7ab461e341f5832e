/*
 * Office online preview integration that adds a switch for online editing.
 */
namespace MeldaRix.StorageCenter.Web.Configuration.Models
{
    public class OfficeOnlinePreviewIntergation : ServiceIntegration
    {
        public bool EnableOnlineOfficeEditing { get; set; }
    }
}
