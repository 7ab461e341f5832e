using System;
using Newtonsoft.Json;

namespace MeldaRix.Storage.Wopi.Models.BaseInfo
{
    /// <summary>
    /// The account session carried inside an ecosystem access token. It holds only these five
    /// values, which is how an ecosystem token is told apart from file and container tokens.
    /// </summary>
    public class BaseEcoSystemInfo
    {
        [JsonProperty("OwnerId")]
        public string OwnerId { get; set; }

        [JsonProperty("MeldaRixUrl")]
        public string MeldaRixUrl { get; set; }

        [JsonProperty("ZoneId")]
        public string ZoneId { get; set; }

        [JsonProperty("MeldaRixCorrelationId")]
        public string MeldaRixCorrelationId { get; set; }

        [JsonProperty("DateTimeRequestMade")]
        public DateTime DateTimeRequestMade { get; set; }
    }
}
