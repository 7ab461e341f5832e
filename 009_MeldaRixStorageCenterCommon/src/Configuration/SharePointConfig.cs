/*
 * Holds SharePoint connector settings, with both enable flags kept as strings.
 */
namespace MeldaRix.StorageCenter.Common.Configuration
{
    public class SharePointConfig
    {
        public string TempData4 { get; set; }
        public string ReadEnabled { get; set; }
        public string WriteEnabled { get; set; }   
    }
}
