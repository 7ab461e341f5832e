using Newtonsoft.Json;
using System.Text.Json.Serialization;

namespace MeldaRix.Storage.Wopi.Models.OfficeModels
{
    /// <summary>
    /// A WOPI container answer: the pointer to the container and, where known, its
    /// CheckContainerInfo values (CreateChildContainer, root_container_pointer).
    /// </summary>
    public class ContainerDetails
    {
        [JsonProperty("ContainerPointer")]
        [JsonPropertyName("ContainerPointer")]
        public ItemInfo ContainerPointer { get; set; }

        [JsonProperty("ContainerInfo", NullValueHandling = NullValueHandling.Ignore)]
        [JsonPropertyName("ContainerInfo")]
        [System.Text.Json.Serialization.JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public WopiContainer ContainerInfo { get; set; }
    }
}
