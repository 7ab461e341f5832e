using Newtonsoft.Json;
using System.Text.Json.Serialization;

namespace MeldaRix.Storage.Wopi.Models.OfficeModels
{
    /// <summary>
    /// A WOPI pointer to a file or container: its name and its URL with an access token.
    /// </summary>
    public class ItemInfo
    {
        [JsonProperty("Name")]
        [JsonPropertyName("Name")]
        public string Name { get; set; }

        [JsonProperty("Url")]
        [JsonPropertyName("Url")]
        public string Url { get; set; }
    }
}
