using System;
using Newtonsoft.Json;

namespace AISuperBuild.Models;

/// <summary>
/// One assistant in assistants.json, keyed by its name. The parameter keys are the field names of
/// ParameterManager (snake_case), so the file can be sent to the middleware key by key; the model
/// selections, Date and IsAvailable keep their own names. Initial values are the defaults.
/// </summary>
public class AssistantProfile
{
    [JsonProperty("use_semantic_splitter")]
    public bool ChunkStrategySelectedMode { get; set; }
    [JsonProperty("chunk_size")]
    public int ChunkSizeValue { get; set; } = 120;
    [JsonProperty("advanced_parsing")]
    public bool IsAdvancedParsing { get; set; }
    [JsonProperty("knowledge_base_only")]
    public bool KnowledgeBaseUsageSelectedMode { get; set; }
    [JsonProperty("retriever_top_k")]
    public int RetrieverTopKValue { get; set; } = 15;
    [JsonProperty("reranker_top_k")]
    public int RerankerTopKValue { get; set; } = 4;
    [JsonProperty("reranker_threshold")]
    public double RerankerThresholdValue { get; set; }
    [JsonProperty("system_prompt")]
    public string? SystemPromptText { get; set; } = "Using the information contained in the context, give a comprehensive answer to the question.\r\nPlease provide answer with full sentence, and don't end a sentence with colon.\r\nIf the context is not relevant, please answer the question by using your own knowledge about the topic.";
    [JsonProperty("query_rewriting")]
    public bool QueryRewritingSelectedMode { get; set; }
    [JsonProperty("max_token")]
    public int MaxTokenValue { get; set; } = 1024;
    [JsonProperty("temperature")]
    public double TemperatureValue { get; set; }
    [JsonProperty("collect_metrics")]
    public bool IsCollectMetricsEnabled { get; set; }
    [JsonProperty("use_all_files")]
    public bool IsUseAllFiles { get; set; }
    [JsonProperty("display_references")]
    public int MaxNumReferencesValue { get; set; } = 2;
    [JsonProperty("reference_threshold")]
    public double ReferenceThresholdValue { get; set; } = 0.1;
    [JsonProperty("streaming_batch_size")]
    public int StreamingBatchSizeValue { get; set; } = 1;
    [JsonProperty("input_prompt_safety_threshold")]
    public double InputPromptSafetyThresholdValue { get; set; } = 0.75;
    [JsonProperty("conversation_history")]
    public int ConversationHistoryValue { get; set; }
    public string? LlmSelection { get; set; }
    public string? EmbeddingSelection { get; set; }
    public string? RerankerSelection { get; set; }
    
    /// <summary>
    /// DateTime.MinValue until assigned.
    /// </summary>
    public DateTime Date { get; set; }

    /// <summary>
    /// A new assistant is available; false hides it from the picker.
    /// </summary>
    public bool IsAvailable { get; set; } = true;
}
