namespace AISuperBuild.ViewModels.Dialogs;

/// <summary>
/// Where a dialog opens.
/// </summary>
public enum DialogPosition
{
    CenterOwner
}
