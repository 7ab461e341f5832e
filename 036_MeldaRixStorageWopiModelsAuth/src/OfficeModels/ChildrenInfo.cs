/*
 * Splits a container's children into child containers and child files, with the same keys under
 * Json.NET and System.Text.Json.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using System.Text.Json.Serialization;

namespace MeldaRix.Storage.Wopi.Models.OfficeModels
{
    /// <summary>
    /// The WOPI EnumerateChildren answer for a container.
    /// </summary>
    public class ChildrenInfo
    {
        [JsonProperty("ChildContainers")]
        [JsonPropertyName("ChildContainers")]
        public List<ItemInfo> ChildContainers { get; set; }

        /// <summary>
        /// FileInfo here is the OfficeModels type from this namespace, not System.IO.FileInfo,
        /// because System.IO is not imported.
        /// </summary>
        [JsonProperty("ChildFiles")]
        [JsonPropertyName("ChildFiles")]
        public List<FileInfo> ChildFiles { get; set; }
    }
}
