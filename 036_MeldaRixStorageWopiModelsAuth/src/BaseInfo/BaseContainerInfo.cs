/*
 * Holds the folder facts that a container access token carries: name, owner, WOPI endpoint, the
 * user's rights on the folder, zone and account addresses, a correlation id and the time the
 * request was made. Json.NET serializes it under keys equal to the property names.
 */
using System;
using Newtonsoft.Json;

namespace MeldaRix.Storage.Wopi.Models.BaseInfo
{
    /// <summary>
    /// The folder session carried inside a container access token.
    /// </summary>
    public class BaseContainerInfo
    {
        /// <summary>
        /// Each JsonProperty name matches its property, so renaming the C# property leaves the JSON
        /// key unchanged and tokens written earlier still read.
        /// </summary>
        [JsonProperty("FolderName")]
        public string FolderName { get; set; }

        [JsonProperty("OwnerId")]
        public string OwnerId { get; set; }

        [JsonProperty("WopiEndpoint")]
        public string WopiEndpoint { get; set; }

        /// <summary>
        /// Members absent from the JSON keep their defaults, so a missing right reads as false.
        /// </summary>
        [JsonProperty("UserCanCreateChildFolders")]
        public bool UserCanCreateChildFolders { get; set; }

        [JsonProperty("UserCanCreateChildFile")]
        public bool UserCanCreateChildFile { get; set; }

        [JsonProperty("UserCanDeleteFolder")]
        public bool UserCanDeleteFolder { get; set; }

        [JsonProperty("UserCanRenameFolder")]
        public bool UserCanRenameFolder { get; set; }

        [JsonProperty("ZoneId")]
        public string ZoneId { get; set; }

        [JsonProperty("MeldaRixUrl")]
        public string MeldaRixUrl { get; set; }

        [JsonProperty("MeldaRixSubDomain")]
        public string MeldaRixSubDomain { get; set; }

        [JsonProperty("MeldaRixCorrelationId")]
        public string MeldaRixCorrelationId { get; set; }

        /// <summary>
        /// A timestamp absent from the JSON stays DateTime.MinValue.
        /// </summary>
        [JsonProperty("DateTimeRequestMade")]
        public DateTime DateTimeRequestMade { get; set; }
    }
}
