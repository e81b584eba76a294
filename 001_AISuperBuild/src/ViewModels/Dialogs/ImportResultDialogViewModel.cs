/*
 * Shows the outcome of an import, one result object per category taken from an ImportSummary, plus
 * a failure flag. The caller must pass the summary to Initialize after construction, because the
 * category properties are computed from it and are notified only there. DownloadLogCommand copies
 * the application's debug log to a path the user chooses.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Input;
using AISuperBuild.Commands;
using AISuperBuild.Models.Results;
using AISuperBuild.Services.UI;

namespace AISuperBuild.ViewModels.Dialogs
{
    public class ImportResultDialogViewModel : DialogViewModelBase<bool>
    {
        private readonly IFileDialogService _fileDialogService;
        /// <summary>
        /// null! covers the time before Initialize. The computed properties below use ?. and return
        /// null or false until then.
        /// </summary>
        public ImportSummary Summary { get; private set; } = null!;
        
        public ImportCategoryResult AssistantResult => Summary?.Assistants;
        public ImportCategoryResult ModelResult => Summary?.Models;
        public ImportCategoryResult KBResult => Summary?.KnowledgeBase;
        public ImportCategoryResult MCPResult => Summary?.MCPAgents;

        public bool HasFailure => Summary?.HasAnyFailure ?? false;

        public ICommand CloseCommand { get; }
        public ICommand DownloadLogCommand { get; }

        public ImportResultDialogViewModel(IFileDialogService fileDialogService) : base("Import Result")
        {
            _fileDialogService = fileDialogService;
            CloseCommand = new RelayCommand(_ => Close(true));
            DownloadLogCommand = new RelayCommand(_ => ExecuteDownloadLog());
        }

        /// <summary>
        /// Raises change notifications for each computed property, because they have no backing
        /// fields of their own to notify.
        /// </summary>
        public void Initialize(ImportSummary summary)
        {
            Summary = summary;
            OnPropertyChanged(nameof(AssistantResult));
            OnPropertyChanged(nameof(ModelResult));
            OnPropertyChanged(nameof(KBResult));
            OnPropertyChanged(nameof(MCPResult));
            OnPropertyChanged(nameof(HasFailure));
        }

        /// <summary>
        /// Copies debug_log.txt from the application base directory, overwriting the target if it
        /// exists. A missing log shows an information box, a cancelled save does nothing, and any
        /// exception appears as an error box.
        /// </summary>
        private void ExecuteDownloadLog()
        {
            try
            {
                string logPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "debug_log.txt");
                if (!File.Exists(logPath))
                {
                    MessageBox.Show("No log file found to download.", "Info", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                // The timestamp is yyyyMMdd_HHmmss, so logs saved on the same day get different
                // names.
                string defaultFileName = $"ImportLog_{DateTime.Now:yyyyMMdd_HHmmss}.txt";
                string? savePath = _fileDialogService.GetSaveFilePath("Download Import Log", defaultFileName, "Text Files|*.txt");

                if (!string.IsNullOrEmpty(savePath))
                {
                    File.Copy(logPath, savePath, true);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Failed to save log: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
