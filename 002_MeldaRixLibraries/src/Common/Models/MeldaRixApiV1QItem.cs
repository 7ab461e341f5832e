using Newtonsoft.Json;

namespace MeldaRix.Libraries.Common.Models
{
    /// <summary>
    /// An item of the local queue service, as its JSON carries it (the queue page's keys); every field travels as text.
    /// </summary>
    public class MeldaRixApiV1QItem
    {
        [JsonProperty("id")]
        public string QItemID { get; set; }

        public string QId { get; set; }

        [JsonProperty("operation")]
        public string SourceOpr { get; set; }

        public string CreateTimeStamp { get; set; }

        public string LockTimeStamp { get; set; }

        public string LockServerID { get; set; }

        public string UserID { get; set; }

        [JsonProperty("DataBlob")]
        public string ItemBlob { get; set; }

        public string ErrorCode { get; set; }

        public string ErrorMsg { get; set; }

        public string RetryTimeStamp { get; set; }

        public string Version { get; set; }
    }
}
