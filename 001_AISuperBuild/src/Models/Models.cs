/*
 * Defines Newtonsoft.Json shapes for model metadata and a configuration payload. Each JsonProperty
 * maps a JSON key onto a C# property. ModelInfo describes one model and is reused by ModelList,
 * GrpcConfig and ActiveAssistant, so changing its keys affects every one of them.
 */
using Newtonsoft.Json;

namespace AISuperBuild.Models
{
    public class ModelInfo
    {
        [JsonProperty("short_name")]
        public string ShortName { get; set; }
        [JsonProperty("full_name")]
        public string FullName { get; set; }
        [JsonProperty("model_type")]
        public string ModelType { get; set; }
        [JsonProperty("download_link")]
        public string DownloadLink { get; set; }
        [JsonProperty("model_card")]
        public string ModelCard { get; set; }
        [JsonProperty("commit_id")]
        public string CommitId { get; set; }
        [JsonProperty("model_creator_type")]
        public string ModelCreatorType { get; set; }
    }
    public class ModelList
    {
        [JsonProperty("all_models")]
        public List<ModelInfo> AllModels { get; set; }
    }
    /// <summary>
    /// Groups the model hub and vector database paths, the update and admin flags, a download
    /// endpoint, the full model list, feature names and two optional nested sections.
    /// </summary>
    public class GrpcConfig
    {
        [JsonProperty("local_model_hub")]
        public string LocalModelHub { get; set; }
        [JsonProperty("vectordb_path")]
        public string VectordbPath { get; set; }
        [JsonProperty("software_update_flag")]
        public bool SoftwareUpdateFlag { get; set; }
        [JsonProperty("download_endpoint")]
        public string DownloadEndpoint { get; set; }
        [JsonProperty("is_admin")]
        public bool IsAdmin { get; set; }

        /// <summary>
        /// This key and CommitIdValidation below are spelled in PascalCase, while every other key
        /// in these classes is snake_case.
        /// </summary>
        [JsonProperty("ActiveAssistant")]
        public ActiveAssistant ActiveAssistant { get; set; } // Will be null if no values exist in the json

        [JsonProperty("all_models")]
        public List<ModelInfo> AllModels { get; set; }
        [JsonProperty("features")]
        public List<string> Features { get; set; }

        [JsonProperty("CommitIdValidation")]
        public CommitIdValidation? CommitIdValidation { get; set; } // Will be null if no values exist in the json
    }
    /// <summary>
    /// Names an assistant by its full and short names and lists the ModelInfo entries that belong
    /// to it.
    /// </summary>
    public class ActiveAssistant
    {
        [JsonProperty("full_name")]
        public string FullName { get; set; }
        [JsonProperty("short_name")]
        public string ShortName { get; set; }
        [JsonProperty("models")]
        public List<ModelInfo> Models { get; set; }
    }
    /// <summary>
    /// Reports whether updates exist, a message, and the names of orphaned models.
    /// </summary>
    public class CommitIdValidation
    {
        [JsonProperty("has_updates")]
        public bool HasUpdates { get; set; }
        [JsonProperty("message")]
        public string Message { get; set; }
        [JsonProperty("orphaned_model_names")]
        public List<string> OrphanedModelNames { get; set; }
    }
}
