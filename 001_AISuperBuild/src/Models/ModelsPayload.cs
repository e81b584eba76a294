/*
 * Wraps the ModelInfo entries stored under a JSON "models" key.
 */
using Newtonsoft.Json;

namespace AISuperBuild.Models
{
    public class ModelsPayload
    {
        [JsonProperty("models")]
        public List<ModelInfo> Models { get; set; }
    }
}
