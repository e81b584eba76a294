/*
 * Shapes for System.Text.Json reading an assistant configuration. A ConfigRoot holds paths, flags
 * and one ActiveAssistant, which lists its models as AIModelInfo entries. Snake-case JSON names
 * are mapped onto Pascal-case properties, except the root's "ActiveAssistant" key, which is
 * spelled as the property. Properties initialized with null! stay null when their key is absent.
 * The ones initialized with new() start as empty collections instead.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Text.Json.Serialization;
using System.Windows.Markup;

namespace AISuperBuild.DTOs
{
    /// <summary>
    /// Ai的Model信息
    /// </summary>
    public partial class AIModelInfo
    {
        [JsonPropertyName("short_name")]
        public string ShortName { get; set; } = null!;

        [JsonPropertyName("full_name")]
        public string FullName { get; set; } = null!;

        [JsonPropertyName("model_type")]
        public string ModelType { get; set; } = null!;

        [JsonPropertyName("download_link")]
        public string DownloadLink { get; set; } = null!;

        [JsonPropertyName("model_card")]
        public string ModelCard { get; set; } = null!;

        [JsonPropertyName("commit_id")]
        public string CommitId { get; set; } = null!;

        [JsonPropertyName("model_creator_type")]
        public string ModelCreatorType { get; set; } = null!;

        /// <summary>
        /// Custom parameters arrive as one raw string, not a parsed object.
        /// </summary>
        [JsonPropertyName("custom_parameters")]
        public string CustomParameters { get; set; } = null!;
    }

    /// <summary>
    /// 主页的助手
    /// </summary>
    public partial class ActiveAssistant
    {
        [JsonPropertyName("full_name")]
        public string FullName { get; set; } = null!;

        [JsonPropertyName("short_name")]
        public string ShortName { get; set; } = null!;

        /// <summary>
        /// Unlike Features and AllModels, this list is null, not empty, when "models" is missing.
        /// </summary>
        [JsonPropertyName("models")]
        public List<AIModelInfo> Models { get; set; } = null!;

        [JsonPropertyName("is_active")]
        public bool IsActive { get; set; }

        /// <summary>
        /// Recommended models come as a single string rather than a list of AIModelInfo.
        /// </summary>
        [JsonPropertyName("recommended_models")]
        public string RecommendedModels { get; set; } = null!;

        [JsonPropertyName("features")]
        public ObservableCollection<string> Features { get; set; } = new();

        /// <summary>
        /// Items are typed object, so System.Text.Json fills them with JsonElement values that
        /// callers must inspect themselves.
        /// </summary>
        [JsonPropertyName("vectordbs")]
        public ObservableCollection<object> Vectordbs { get; set; } = new();

        [JsonPropertyName("header_bg_color")]
        public string? HeaderBgColor { get; set; }

        [JsonPropertyName("logo_image")]
        public string? LogoImage { get; set; }

        [JsonPropertyName("parameters")]
        public string Parameters { get; set; } = null!;

        /// <summary>
        /// Nullable although it defaults to an empty collection: an explicit JSON null replaces
        /// that default with null.
        /// </summary>
        [JsonPropertyName("all_models")]
        public ObservableCollection<AIModelInfo>? AllModels { get; set; } = new();
    }

    /// <summary>
    /// 配置根节点
    /// </summary>
    public class ConfigRoot
    {
        [JsonPropertyName("local_model_hub")]
        public string LocalModelHub { get; set; } = null!;

        [JsonPropertyName("vectordb_path")]
        public string VectordbPath { get; set; } = null!;

        /// <summary>
        /// Nullable so a missing flag can be told apart from false.
        /// </summary>
        [JsonPropertyName("software_update_flag")]
        public bool? SoftwareUpdateFlag { get; set; }

        [JsonPropertyName("download_endpoint")]
        public string DownloadEndpoint { get; set; } = null!;

        [JsonPropertyName("is_admin")]
        public bool? IsAdmin { get; set; }

        [JsonPropertyName("ActiveAssistant")]
        public ActiveAssistant ActiveAssistant { get; set; } = null!;
    }
}
