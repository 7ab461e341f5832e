using Newtonsoft.Json;
using System.Text.Json.Serialization;

namespace MeldaRix.Storage.Wopi.Models.BaseInfo
{
    /// <summary>
    /// Answer to the ecosystem's GET_WOPI_SRC_WITH_ACCESS_TOKEN: the file's WopiSrc with an access
    /// token.
    /// </summary>
    public class WopiSrcInfo
    {
        [JsonProperty("Url")]
        [JsonPropertyName("Url")]
        public string Url { get; set; }
    }
}
