/*
 * Holds one share link as a Uri, which both JSON serializers write in its string form.
 */
using System;
using Newtonsoft.Json;
using System.Text.Json.Serialization;

namespace MeldaRix.Storage.Wopi.Models.OfficeModels
{
    /// <summary>
    /// The WOPI GET_SHARE_URL answer.
    /// </summary>
    public class ShareInfo
    {
        [JsonProperty("ShareUrl")]
        [JsonPropertyName("ShareUrl")]
        public Uri ShareUrl { get; set; }
    }
}
