namespace AISuperBuild.Services.Dialog
{
    /// <summary>
    /// Open and save pickers for import/export files; each returns null when the user cancels.
    /// </summary>
    public interface IExportDialogService
    {
        string? ShowOpenDialog(string filter);
        string? ShowSaveDialog(string defaultFileName, string filter);
    }
}
