namespace AISuperBuild.Models;

/// <summary>
/// A selectable combination of language model, embedder and ranker.
/// </summary>
public record ModelConfiguration
{
    public required string Id { get; init; }
    public required string DisplayName { get; init; }
    public required AIModel Llm { get; init; }
    /// <summary>
    /// Null when the configuration has no embedder; Ranker below follows the same rule.
    /// </summary>
    public AIModel? Embedder { get; init; }
    public AIModel? Ranker { get; init; }
    public string? LlmName { get; init; }
}
