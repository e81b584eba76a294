/*
 * Local settings that carry the last dataset path, endpoint, key and model for OpenAI and for
 * Azure (plus an API version), and the last evaluation choices. They have no naming attributes, so
 * serialized names match the property names.
 */
namespace AISuperBuild.DTOs
{
    public class LocalAppConfig
    {
        public string? LastUsedDatasetPath { get; set; }
        // 全局 API 配置
        public string? OpenAiEndpoint { get; set; }
        public string? OpenAiKey { get; set; }
        public string? OpenAiModel { get; set; }

        public string? AzureEndpoint { get; set; }
        public string? AzureKey { get; set; }
        public string? AzureModel { get; set; }
        public string? AzureApiVersion { get; set; }
        
        // 默认评估配置
        public string LastEvaluationMethod { get; set; } = "simple";
        /// <summary>
        /// A fresh instance starts with "simple" evaluation and the OpenAI API type.
        /// </summary>
        public string LastApiType { get; set; } = "OpenAI"; // OpenAI, Azure
    }
}
