namespace MeldaRix.Libraries.Common.Models
{
    /// <summary>
    /// A storage center as the v3 API returns it.
    /// </summary>
    public class StorageCenter
    {
        public string Id { get; set; }
    }
}
