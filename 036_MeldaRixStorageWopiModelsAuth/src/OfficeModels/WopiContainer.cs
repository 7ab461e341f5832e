/*
 * Gives a container's name, host page URL and the user's four rights on it, with the same keys
 * under Json.NET and System.Text.Json.
 */
using Newtonsoft.Json;
using System.Text.Json.Serialization;

namespace MeldaRix.Storage.Wopi.Models.OfficeModels
{
    /// <summary>
    /// The WOPI CheckContainerInfo answer.
    /// </summary>
    public class WopiContainer
    {
        [JsonProperty("Name")]
        [JsonPropertyName("Name")]
        public string Name { get; set; }

        [JsonProperty("HostUrl")]
        [JsonPropertyName("HostUrl")]
        public string HostUrl { get; set; }

        /// <summary>
        /// These rights are named UserCanCreateChildContainer, UserCanDelete and UserCanRename,
        /// while BaseContainerInfo names them UserCanCreateChildFolders, UserCanDeleteFolder and
        /// UserCanRenameFolder, so the two types share no key names for them.
        /// </summary>
        [JsonProperty("UserCanCreateChildContainer")]
        [JsonPropertyName("UserCanCreateChildContainer")]
        public bool UserCanCreateChildContainer { get; set; }

        [JsonProperty("UserCanCreateChildFile")]
        [JsonPropertyName("UserCanCreateChildFile")]
        public bool UserCanCreateChildFile { get; set; }

        /// <summary>
        /// An unset right is written as false, so the reply always states all four.
        /// </summary>
        [JsonProperty("UserCanDelete")]
        [JsonPropertyName("UserCanDelete")]
        public bool UserCanDelete { get; set; }

        [JsonProperty("UserCanRename")]
        [JsonPropertyName("UserCanRename")]
        public bool UserCanRename { get; set; }
    }
}
