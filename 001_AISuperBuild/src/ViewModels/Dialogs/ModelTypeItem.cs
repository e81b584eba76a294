namespace AISuperBuild.ViewModels.Dialogs;

/// <summary>
/// A model type choice: shown as DisplayName (e.g. "LLM"), sent as Value (e.g. "chat_model").
/// </summary>
public class ModelTypeItem
{
    public string DisplayName { get; set; }
    public string Value { get; set; }
}
