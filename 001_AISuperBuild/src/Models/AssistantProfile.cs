using System;

namespace AISuperBuild.Models;

/// <summary>
/// One saved profile per grid row. Counts such as top-K, max tokens and batch size are doubles, and
/// nothing here enforces whole numbers or ranges. Unset strings stay null.
/// </summary>
public class ConfigurationProfile
{
    public string? ChunkStrategySelectedMode { get; set; }
    public double ChunkSizeValue { get; set; }
    public bool IsAdvancedParsing { get; set; }
    public string? KnowledgeBaseUsageSelectedMode { get; set; }
    public double RetrieverTopKValue { get; set; }
    public double RerankerTopKValue { get; set; }
    public double RerankerThresholdValue { get; set; }
    public string? SystemPromptText { get; set; }
    public double MaxTokenValue { get; set; }
    public double TemperatureValue { get; set; }
    public bool IsCollectMetricsEnabled { get; set; }
    public double MaxNumReferencesValue { get; set; }
    public double ReferenceThresholdValue { get; set; }
    public double StreamingBatchSizeValue { get; set; }
    public double InputPromptSafetyThresholdValue { get; set; }
    public string? LlmSelection { get; set; }
    public string? EmbeddingSelection { get; set; }
    public string? RerankerSelection { get; set; }
    
    /// <summary>
    /// DateTime.MinValue until assigned.
    /// </summary>
    public DateTime Date { get; set; }
}
