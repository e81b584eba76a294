/*
 * Wraps the Win32 file and folder dialogs: each method builds a dialog, shows it modally and
 * returns the chosen path, or null on cancel.
 */
using Microsoft.Win32;
using System.IO;

namespace AISuperBuild.Services.UI
{
    public class FileDialogService : IFileDialogService
    {
        public string? GetSaveFilePath(string title, string defaultFileName, string filter)
        {
            var dialog = new SaveFileDialog { Title = title, FileName = defaultFileName, Filter = filter };
            // ShowDialog returns bool?, so the == true test treats both false and null as a
            // cancel.
            return dialog.ShowDialog() == true ? dialog.FileName : null;
        }

        public string? OpenFileDialog(string title, string filter)
        {
            var dialog = new OpenFileDialog { Title = title, Filter = filter };
            return dialog.ShowDialog() == true ? dialog.FileName : null;
        }

        public string? OpenFolderDialog(string title)
        {
            var dialog = new OpenFolderDialog { Title = title };
            return dialog.ShowDialog() == true ? dialog.FolderName : null;
        }

        /// <summary>
        /// Delegates unchanged to OpenFileDialog.
        /// </summary>
        public string? FileDialog_ImportUserConfig(string title, string filter) => OpenFileDialog(title, filter);

        public void SaveFile(string title, string defaultFileName, string content)
        {
            var path = GetSaveFilePath(title, defaultFileName, "All files (*.*)|*.*");
            // The content is written as text, replacing any existing file at the chosen path.
            if (path != null) File.WriteAllText(path, content);
        }
    }
}
