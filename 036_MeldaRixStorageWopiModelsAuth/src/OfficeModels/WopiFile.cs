/*
 * Describes one file for a CheckFileInfo reply: identity and size, the user, what the host
 * supports, what the user may do, print and license switches, and optional URLs. Every property
 * carries both a Json.NET and a System.Text.Json attribute with the same key, so the reply reads
 * the same whichever serializer writes it. Both attributes must be kept in step when a property is
 * added or renamed. Flags and size are value types and are always written, as false or 0 when
 * unset; only the six URL strings can be left out.
 */
using Newtonsoft.Json;
using System.Text.Json.Serialization;

namespace MeldaRix.Storage.Wopi.Models.OfficeModels
{
    /// <summary>
    /// The WOPI CheckFileInfo answer.
    /// </summary>
    public class WopiFile
    {
        [JsonProperty("BaseFileName")]
        [JsonPropertyName("BaseFileName")]
        public string BaseFileName { get; set; }

        [JsonProperty("OwnerId")]
        [JsonPropertyName("OwnerId")]
        public string OwnerId { get; set; }

        /// <summary>
        /// A long holds sizes beyond 2 GB; an unset size is written as 0.
        /// </summary>
        [JsonProperty("Size")]
        [JsonPropertyName("Size")]
        public long Size { get; set; }

        [JsonProperty("UserId")]
        [JsonPropertyName("UserId")]
        public string UserId { get; set; }

        [JsonProperty("UserFriendlyName")]
        [JsonPropertyName("UserFriendlyName")]
        public string UserFriendlyName { get; set; }

        [JsonProperty("Version")]
        [JsonPropertyName("Version")]
        public string Version { get; set; }

        [JsonProperty("FileExtension")]
        [JsonPropertyName("FileExtension")]
        public string FileExtension { get; set; }

        /// <summary>
        /// SupportsLocks, SupportsGetLock and SupportsExtendedLockLength are independent flags;
        /// nothing here makes one imply another.
        /// </summary>
        [JsonProperty("SupportsLocks")]
        [JsonPropertyName("SupportsLocks")]
        public bool SupportsLocks { get; set; }

        [JsonProperty("SupportsGetLock")]
        [JsonPropertyName("SupportsGetLock")]
        public bool SupportsGetLock { get; set; }

        [JsonProperty("SupportsExtendedLockLength")]
        [JsonPropertyName("SupportsExtendedLockLength")]
        public bool SupportsExtendedLockLength { get; set; }

        [JsonProperty("SupportsUpdate")]
        [JsonPropertyName("SupportsUpdate")]
        public bool SupportsUpdate { get; set; }

        [JsonProperty("SupportsRename")]
        [JsonPropertyName("SupportsRename")]
        public bool SupportsRename { get; set; }

        [JsonProperty("SupportsDeleteFile")]
        [JsonPropertyName("SupportsDeleteFile")]
        public bool SupportsDeleteFile { get; set; }

        [JsonProperty("SupportsCoauth")]
        [JsonPropertyName("SupportsCoauth")]
        public bool SupportsCoauth { get; set; }

        [JsonProperty("SupportsContainers")]
        [JsonPropertyName("SupportsContainers")]
        public bool SupportsContainers { get; set; }

        [JsonProperty("SupportsEcosystem")]
        [JsonPropertyName("SupportsEcosystem")]
        public bool SupportsEcosystem { get; set; }

        /// <summary>
        /// Like the Supports flags, the user rights default to false, so an object built without
        /// setting them reports every right as false.
        /// </summary>
        [JsonProperty("UserCanWrite")]
        [JsonPropertyName("UserCanWrite")]
        public bool UserCanWrite { get; set; }

        [JsonProperty("UserCanRename")]
        [JsonPropertyName("UserCanRename")]
        public bool UserCanRename { get; set; }

        /// <summary>
        /// This flag is negative: true means the user may not write relative files, so its default
        /// of false states that they may.
        /// </summary>
        [JsonProperty("UserCanNotWriteRelative")]
        [JsonPropertyName("UserCanNotWriteRelative")]
        public bool UserCanNotWriteRelative { get; set; }

        /// <summary>
        /// ReadOnly is stored apart from UserCanWrite; nothing here keeps the two consistent.
        /// </summary>
        [JsonProperty("ReadOnly")]
        [JsonPropertyName("ReadOnly")]
        public bool ReadOnly { get; set; }

        /// <summary>
        /// DisablePrint and HidePrintOption are separate flags, and both default to false.
        /// </summary>
        [JsonProperty("DisablePrint")]
        [JsonPropertyName("DisablePrint")]
        public bool DisablePrint { get; set; }

        [JsonProperty("HidePrintOption")]
        [JsonPropertyName("HidePrintOption")]
        public bool HidePrintOption { get; set; }

        [JsonProperty("LicenseCheckForEditIsEnabled")]
        [JsonPropertyName("LicenseCheckForEditIsEnabled")]
        public bool LicenseCheckForEditIsEnabled { get; set; }

        /// <summary>
        /// The URL properties are dropped from the output when null. NullValueHandling.Ignore does
        /// this for Json.NET and JsonIgnore with WhenWritingNull does it for System.Text.Json, so
        /// both settings are needed. JsonIgnore carries its full namespace because Newtonsoft.Json
        /// has a JsonIgnore attribute too and both namespaces are imported. An empty string is
        /// still written, since only null is skipped.
        /// </summary>
        [JsonProperty("FileUrl", NullValueHandling = NullValueHandling.Ignore)]
        [JsonPropertyName("FileUrl")]
        [System.Text.Json.Serialization.JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string FileUrl { get; set; }

        [JsonProperty("DownloadUrl", NullValueHandling = NullValueHandling.Ignore)]
        [JsonPropertyName("DownloadUrl")]
        [System.Text.Json.Serialization.JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string DownloadUrl { get; set; }

        [JsonProperty("FileSharingUrl", NullValueHandling = NullValueHandling.Ignore)]
        [JsonPropertyName("FileSharingUrl")]
        [System.Text.Json.Serialization.JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string FileSharingUrl { get; set; }

        /// <summary>
        /// The host view, edit and embedded view URLs follow the same null rule, so a reply may
        /// contain any subset of them.
        /// </summary>
        [JsonProperty("HostViewUrl", NullValueHandling = NullValueHandling.Ignore)]
        [JsonPropertyName("HostViewUrl")]
        [System.Text.Json.Serialization.JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string HostViewUrl { get; set; }

        [JsonProperty("HostEditUrl", NullValueHandling = NullValueHandling.Ignore)]
        [JsonPropertyName("HostEditUrl")]
        [System.Text.Json.Serialization.JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string HostEditUrl { get; set; }

        [JsonProperty("HostEmbeddedViewUrl", NullValueHandling = NullValueHandling.Ignore)]
        [JsonPropertyName("HostEmbeddedViewUrl")]
        [System.Text.Json.Serialization.JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string HostEmbeddedViewUrl { get; set; }
    }
}
