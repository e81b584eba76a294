using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Input;
using AISuperBuild.Commands;

namespace AISuperBuild.ViewModels.Dialogs
{
    /// <summary>
    /// Drives the export progress dialog through three UI states: exporting, saving and completed.
    /// Only Cancel closes it with IsCancelled true; every other close reports false.
    /// </summary>
    public class ExportProgressViewModel: DialogViewModelBase<ExportProgressResult>
    {
        private string _statusTitle = "Exporting...";
        /// <summary>
        /// 主標題 (例如：Exporting..., Saving...)
        /// </summary>
        public string StatusTitle
        {
            get => _statusTitle;
            set => SetProperty(ref _statusTitle, value);
        }

        private string _statusMessage = "Preparing your export file. This may take some time.";
        /// <summary>
        /// 副標題 (例如：正在壓縮...)
        /// </summary>
        public string StatusMessage
        {
            get => _statusMessage;
            set => SetProperty(ref _statusMessage, value);
        }

        private bool _isCancelable = true;
        /// <summary>
        /// 控制是否顯示 Cancel 按鈕
        /// </summary>
        public bool IsCancelable
        {
            get => _isCancelable;
            set => SetProperty(ref _isCancelable, value);
        }

        /// <summary>
        /// 當點擊 Cancel 時觸發的回呼
        /// </summary>
        public Action OnCancelRequested { get; set; }

        /// <summary>
        /// Cancel 按鈕的指令
        /// </summary>
        public ICommand CancelCommand { get; }

        public ExportProgressViewModel() : base("Export Progress")
        {
            // 初始化 Cancel 指令
            CancelCommand = new RelayCommand(_ => ExecuteCancel());
            
            OpenFileCommand = new RelayCommand(_ =>
            {
                // The check covers an unset path and a file removed since saving. The dialog
                // closes either way.
                if (File.Exists(SavedFilePath))
                {
                    // UseShellExecute must be true so the shell opens the file with its associated
                    // application. With false, Process.Start would try to run the file as an
                    // executable.
                    Process.Start(new ProcessStartInfo(SavedFilePath) { UseShellExecute = true });
                }
                CloseDialog(new ExportProgressResult { IsCancelled = false });
            });

            OpenFolderCommand = new RelayCommand(_ =>
            {
                if (File.Exists(SavedFilePath))
                {
                    // This opens the containing folder rather than the file. It is guarded by the
                    // same existence check on the file.
                    Process.Start(new ProcessStartInfo(Path.GetDirectoryName(SavedFilePath)) { UseShellExecute = true });
                }
                CloseDialog(new ExportProgressResult { IsCancelled = false });
            });

            CloseCommand = new RelayCommand(_ => 
            {
                CloseDialog(new ExportProgressResult { IsCancelled = false });
            });
        }
        

        // 用於標記狀態的屬性
        private bool _isCompleted = false;
        private string _savedFilePath;
        private string _completionMessage;
        

        public bool IsCompleted
        {
            get => _isCompleted;
            set => SetProperty(ref _isCompleted, value);
        }

        public string SavedFilePath
        {
            get => _savedFilePath;
            set => SetProperty(ref _savedFilePath, value);
        }

        public string CompletionMessage
        {
            get => _completionMessage;
            set => SetProperty(ref _completionMessage, value);
        }

        // 指令
        public ICommand OpenFileCommand { get; private set; }
        public ICommand OpenFolderCommand { get; private set; }
        public ICommand CloseCommand { get; private set; }
        
        /// <summary>
        /// External method to close the dialog with a result.
        /// Use this to avoid protected method accessibility issues.
        /// </summary>
        public void CloseDialog(ExportProgressResult result)
        {
            this.Close(result);
        }

        /// <summary>
        /// Executed when the user clicks the Cancel button
        /// </summary>
        private void ExecuteCancel()
        {
            // 1. Trigger the cancellation callback (notify the background task to stop)
            OnCancelRequested?.Invoke();
            
            // 2. Return result immediately and close the dialog
            Close(new ExportProgressResult { IsCancelled = true });
        }
        
        private bool _isSaving = false;

        /// <summary>
        /// Controls whether we are in "Saving UI" state (e.g. Hide Export Button)
        /// </summary>
        public bool IsSaving
        {
            get => _isSaving;
            set
            {
                // IsExporting is computed and has no setter, so its change must be raised here.
                // Otherwise bindings to it would never refresh. SetProperty returns true only when
                // the value actually changed.
                if (SetProperty(ref _isSaving, value))
                {
                    OnPropertyChanged(nameof(IsExporting));
                }
            }
        }

        /// <summary>
        /// Controls whether we are in "Exporting UI" state (Show Export Button)
        /// Logically opposite to IsSaving
        /// </summary>
        public bool IsExporting => !IsSaving;

        /// <summary>
        /// Helper to switch UI to "Saving..." state
        /// </summary>
        public void SwitchToSavingState()
        {
            StatusMessage = "Almost complete. Please wait.";
            IsCancelable = false; // Disable cancel during save
            IsSaving = true;     // This will trigger IsExporting = false
        }

        /// <summary>
        /// This sets SavedFilePath, which the open commands need. IsSaving is left as it was, so
        /// IsExporting keeps its current value.
        /// </summary>
        public void SwitchToCompleteState(string filePath)
        {
            IsCompleted = true;
            SavedFilePath = filePath;
            StatusTitle = "Export Success";
            StatusMessage = $"File saved to:\n{filePath}";
            IsCancelable = false;
        }
    }
}
