/*
 * Adapts FileDialogService to IExportDialogService, fixing the picker titles to "Open" and "Save";
 * a cancelled picker returns null.
 */
using AISuperBuild.Services.UI;

namespace AISuperBuild.Services.Dialog
{
    public class ExportDialogService : IExportDialogService
    {
        private readonly FileDialogService _fileDialogs = new();

        public string? ShowOpenDialog(string filter) => _fileDialogs.OpenFileDialog("Open", filter);

        public string? ShowSaveDialog(string defaultFileName, string filter) => _fileDialogs.GetSaveFilePath("Save", defaultFileName, filter);
    }
}
