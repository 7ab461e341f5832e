/*
 * Describes one child file of a container: name, URL, last modified time, size and version, with
 * matching keys for both JSON serializers.
 */
using Newtonsoft.Json;
using System.Text.Json.Serialization;

namespace MeldaRix.Storage.Wopi.Models.OfficeModels
{
    /// <summary>
    /// A child file in the WOPI EnumerateChildren answer.
    /// </summary>
    public class FileInfo
    {
        [JsonProperty("Name")]
        [JsonPropertyName("Name")]
        public string Name { get; set; }

        [JsonProperty("Url")]
        [JsonPropertyName("Url")]
        public string Url { get; set; }

        /// <summary>
        /// The time is a string, so its format is whatever the producer wrote; nothing here parses
        /// it.
        /// </summary>
        [JsonProperty("LastModifiedTime")]
        [JsonPropertyName("LastModifiedTime")]
        public string LastModifiedTime { get; set; }

        /// <summary>
        /// A long holds sizes beyond 2 GB; an unset size is written as 0.
        /// </summary>
        [JsonProperty("Size")]
        [JsonPropertyName("Size")]
        public long Size { get; set; }

        [JsonProperty("Version")]
        [JsonPropertyName("Version")]
        public string Version { get; set; }
    }
}
