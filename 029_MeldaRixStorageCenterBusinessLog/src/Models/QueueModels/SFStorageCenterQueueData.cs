/*
 * Wraps a queue value of any type together with an error flag; Json.NET serializes them under the
 * lowercase names error and value.
 */
using Newtonsoft.Json;

namespace MeldaRix.StorageCenter.BusinessLogic.Models.QueueModels;

public class SFStorageCenterQueueData<T>
{
    [JsonProperty("error")]
    public bool Error { get; set; }
    
    [JsonProperty("value")]
    public T Value { get; set; }

    public SFStorageCenterQueueData(T value, bool error)
    {
        Error = error;
        Value = value;
    }
}
