/*
 * States whether containers are supported; it is the only field this reply carries, with one key
 * for both JSON serializers.
 */
using Newtonsoft.Json;
using System.Text.Json.Serialization;

namespace MeldaRix.Storage.Wopi.Models.OfficeModels
{
    /// <summary>
    /// The WOPI CheckEcosystem answer.
    /// </summary>
    public class WopiEcosystem
    {
        [JsonProperty("SupportsContainers")]
        [JsonPropertyName("SupportsContainers")]
        public bool SupportsContainers { get; set; }
    }
}
