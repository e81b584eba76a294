/*
 * Data for the model conversion dialog: source choices paired with display names, and a result
 * holding the chosen source, its fields and a Confirmed flag.
 */
namespace AISuperBuild.ViewModels.Dialogs;

public enum ConversionSource { HuggingFace, ModelScope, LocalPath }

public class ConversionSourceDisplayItem
{
    public required string DisplayName { get; set; }
    public ConversionSource Value { get; set; }
}
public class ConvertModelDialogResult
{
    public bool Confirmed { get; set; }
    public ConversionSource Source { get; set; }
    public string? ModelId { get; set; }
    public string? LocalPath { get; set; }
    public string? ModelType { get; set; }
    public string? Token { get; set; }
    public string? Parameters { get; set; }
}
