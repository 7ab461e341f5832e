/*
 * Lists a container's ancestors, starting at the root, with the same key under Json.NET and
 * System.Text.Json.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using System.Text.Json.Serialization;

namespace MeldaRix.Storage.Wopi.Models.OfficeModels
{
    /// <summary>
    /// The WOPI EnumerateAncestors answer, root first.
    /// </summary>
    public class AncestorsInfo
    {
        /// <summary>
        /// Both attributes give the same key, so either serializer writes "AncestorsWithRootFirst";
        /// a null list is written as null.
        /// </summary>
        [JsonProperty("AncestorsWithRootFirst")]
        [JsonPropertyName("AncestorsWithRootFirst")]
        public List<ItemInfo> AncestorsWithRootFirst { get; set; }
    }
}
