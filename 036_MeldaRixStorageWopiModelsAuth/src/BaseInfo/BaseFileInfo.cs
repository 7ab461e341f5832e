/*
 * Holds the per-file facts that a file access token carries: ids, name, size, hash, the user and
 * their rights, feature switches and the account context. It is a flat Json.NET object whose keys
 * equal the property names.
 */
using System;
using Newtonsoft.Json;

namespace MeldaRix.Storage.Wopi.Models.BaseInfo
{
    /// <summary>
    /// The file session carried inside a file access token and returned by the bootstrapper's
    /// CHECK_FILE_INFO operation.
    /// </summary>
    public class BaseFileInfo
    {
        /// <summary>
        /// FileId, ItemId and StreamId are three separate strings; nothing here ties one to
        /// another.
        /// </summary>
        [JsonProperty("FileId")]
        public string FileId { get; set; }

        [JsonProperty("ItemId")]
        public string ItemId { get; set; }

        [JsonProperty("StreamId")]
        public string StreamId { get; set; }

        [JsonProperty("FileName")]
        public string FileName { get; set; }

        [JsonProperty("Title")]
        public string Title { get; set; }

        /// <summary>
        /// The size is kept as a string, so a reader must parse it before doing arithmetic, and a
        /// non-numeric value passes through unchecked.
        /// </summary>
        [JsonProperty("FileSizeInBytes")]
        public string FileSizeInBytes { get; set; }

        [JsonProperty("FileHash")]
        public string FileHash { get; set; }

        [JsonProperty("FolderId")]
        public string FolderId { get; set; }

        [JsonProperty("FileDirectDownloadUrl")]
        public string FileDirectDownloadUrl { get; set; }

        [JsonProperty("WopiAction")]
        public string WopiAction { get; set; }

        [JsonProperty("UserId")]
        public string UserId { get; set; }

        [JsonProperty("UserName")]
        public string UserName { get; set; }

        [JsonProperty("UserInfo")]
        public string UserInfo { get; set; }

        /// <summary>
        /// Rights and feature flags absent from the JSON read as false.
        /// </summary>
        [JsonProperty("CanUserEdit")]
        public bool CanUserEdit { get; set; }

        [JsonProperty("CanUserRename")]
        public bool CanUserRename { get; set; }

        [JsonProperty("BlockDownloadAndPrint")]
        public bool BlockDownloadAndPrint { get; set; }

        [JsonProperty("SupportsCICO")]
        public bool SupportsCICO { get; set; }

        [JsonProperty("CoauthEnabled")]
        public bool CoauthEnabled { get; set; }

        [JsonProperty("ZoneId")]
        public string ZoneId { get; set; }

        [JsonProperty("MeldaRixUrl")]
        public string MeldaRixUrl { get; set; }

        [JsonProperty("MeldaRixSubDomain")]
        public string MeldaRixSubDomain { get; set; }

        /// <summary>
        /// Unlike BaseContainerInfo, the file info also carries MeldaRixControlPlane.
        /// </summary>
        [JsonProperty("MeldaRixControlPlane")]
        public string MeldaRixControlPlane { get; set; }

        [JsonProperty("MeldaRixCorrelationId")]
        public string MeldaRixCorrelationId { get; set; }

        [JsonProperty("DateTimeRequestMade")]
        public DateTime DateTimeRequestMade { get; set; }
    }
}
