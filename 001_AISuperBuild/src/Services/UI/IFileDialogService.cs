namespace AISuperBuild.Services.UI
{
    /// <summary>
    /// File and folder pickers; each returns null when the user cancels.
    /// </summary>
    public interface IFileDialogService
    {
        string? GetSaveFilePath(string title, string defaultFileName, string filter);
        string? OpenFileDialog(string title, string filter);
        string? OpenFolderDialog(string title);
        string? FileDialog_ImportUserConfig(string title, string filter);
        /// <summary>
        /// Asks where to save and writes the content there; nothing is written on cancel.
        /// </summary>
        void SaveFile(string title, string defaultFileName, string content);
    }
}
