namespace AISuperBuild.Models;

/// <summary>
/// One model of a ModelConfiguration: installed ones carry StoredPath, selectable ones DeveloperId.
/// </summary>
public record AIModel
{
    public string? StoredPath { get; init; }
    public required string ModelId { get; init; }
    public string? DeveloperId { get; init; }
}
