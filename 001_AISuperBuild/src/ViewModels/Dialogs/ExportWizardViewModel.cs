/*
 * Runs a multi-step export dialog. InitializeCounts loads how many assistants, available models,
 * knowledge-base files and MCP agents exist, and pre-checks only the categories that have items.
 * StartExportCommand can ask for an encryption password, then asks for a save path, copies the
 * checkbox choices into an ExportOptionsResult and runs the export. RunExportTaskAsync sets
 * CurrentState to Progress and passes progress reports to the bound texts and bar. It ends in
 * Completed on success or failure, or closes the dialog with false on cancellation. ExecuteCancel
 * shares the per-run CancellationTokenSource.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using AISuperBuild.Commands;
using AISuperBuild.Helpers;
using AISuperBuild.Models;
using AISuperBuild.Models.Results;
using AISuperBuild.Services;
using AISuperBuild.Services.Assistants;
using AISuperBuild.Services.Configuration;
using AISuperBuild.Services.Dialog;
using AISuperBuild.Services.MCP;
using AISuperBuild.Services.ModelService;
using AISuperBuild.Services.RAG;

namespace AISuperBuild.ViewModels.Dialogs
{
    public class ExportWizardViewModel : DialogViewModelBase<bool>
    {
        private readonly IDialogService _dialogService;
        private readonly IExportExecutionService _exportService;
        private readonly IExportDialogService _fileDialogService;
        private readonly IAIAssistantService _assistantService;
        private readonly IModelService _modelService;
        private readonly IRAGStateService _ragStateService;
        private readonly IMCPService _mcpService;

        /// <summary>
        /// A new source is created at the start of each RunExportTaskAsync call. ExecuteCancel
        /// cancels it only while CurrentState is Progress.
        /// </summary>
        private CancellationTokenSource? _cts;
        /// <summary>
        /// Goes from its starting value to Progress when an export starts, then to Completed.
        /// Completed is used for both success and failure, and StatusTitle tells them apart.
        /// </summary>
        private ExportWizardState _currentState;

        private bool _hasAssistants;
        private bool _hasModels;
        private bool _hasKnowledgeBase;
        private bool _hasMCPAgent;
        private bool _needEncryptionPassword;
        /// <summary>
        /// These placeholders stay on screen until InitializeCounts finishes. If it throws, they
        /// keep reading "Calculating...".
        /// </summary>
        private string _assistantsCountText = "Calculating...";
        private string _modelsCountText = "Calculating...";
        private string _kbCountText = "Calculating...";
        private string _mcpAgentCountText = "Calculating...";
        private string _statusTitle = "Export Data Package";
        private string _statusMessage = "";
        private double _progressValue = 0;
        private string _progressTitle = "Exporting...";
        /// <summary>
        /// Set only after ExecuteExportAsync returns without throwing. OpenFolderCommand reads it.
        /// </summary>
        private string _savedFilePath = "";
        public ExportWizardState CurrentState
        {
            get => _currentState;
            set 
            {
                if (SetProperty(ref _currentState, value))
                {
                    AISuperBuild.Helpers.LogHelper.LogDebug($"[ExportWizard] State changed to: {value}");
                }
            }
        }
        
        public bool HasAssistants
        {
            get => _hasAssistants;
            set => SetProperty(ref _hasAssistants, value);
        }

        public bool HasModels
        {
            get => _hasModels;
            set => SetProperty(ref _hasModels, value);
        }

        public bool HasKnowledgeBase
        {
            get => _hasKnowledgeBase;
            set => SetProperty(ref _hasKnowledgeBase, value);
        }

        public bool HasMCPAgent
        {
            get => _hasMCPAgent;
            set => SetProperty(ref _hasMCPAgent, value);
        }

        /// <summary>
        /// When true, StartProcessAsync opens the password dialog before the save dialog. Without
        /// it, the export runs with a null EncryptionPassword.
        /// </summary>
        public bool NeedEncryptionPassword
        {
            get => _needEncryptionPassword;
            set => SetProperty(ref _needEncryptionPassword, value);
        }

        // --- Checkbox States ---
        public bool IncludeAssistants { get; set; } = true;
        /// <summary>
        /// The Include flags are plain auto-properties that raise no change notification.
        /// InitializeCounts raises those notifications itself after it overwrites them.
        /// StartProcessAsync copies their values when the export starts.
        /// </summary>
        public bool IncludeModels { get; set; } = true;
        public bool IncludeKnowledgeBase { get; set; } = true;
        public bool IncludeMCPAgent { get; set; } = true;

        public string AssistantsCountText
        {
            get => _assistantsCountText;
            set => SetProperty(ref _assistantsCountText, value);
        }

        public string ModelsCountText
        {
            get => _modelsCountText;
            set => SetProperty(ref _modelsCountText, value);
        }

        public string KBCountText
        {
            get => _kbCountText;
            set => SetProperty(ref _kbCountText, value);
        }

        public string MCPAgentCountText
        {
            get => _mcpAgentCountText;
            set => SetProperty(ref _mcpAgentCountText, value);
        }
        
        public string StatusTitle
        {
            get => _statusTitle;
            set => SetProperty(ref _statusTitle, value);
        }

        public string StatusMessage
        {
            get => _statusMessage;
            set => SetProperty(ref _statusMessage, value);
        }

        /// <summary>
        /// Holds the percent from the latest progress report and is reset to 0 at the start of each
        /// run.
        /// </summary>
        public double ProgressValue
        {
            get => _progressValue;
            set => SetProperty(ref _progressValue, value);
        }

        public string ProgressTitle
        {
            get => _progressTitle;
            set => SetProperty(ref _progressTitle, value);
        }

        // --- Commands ---
        public ICommand StartExportCommand { get; }
        public ICommand CancelCommand { get; }
        public ICommand OpenFolderCommand { get; }
        public ICommand CloseCommand { get; }

        public ExportWizardViewModel(
            IDialogService dialogService,
            IExportExecutionService exportService,
            IExportDialogService fileDialogService,
            IAIAssistantService assistantService,
            IModelService modelService,
            IRAGStateService ragStateService,
            IMCPService mcpService)
            : base("Export Wizard")
        {
            _dialogService = dialogService;
            _exportService = exportService;
            _fileDialogService = fileDialogService;
            _assistantService = assistantService;
            _modelService = modelService;
            _ragStateService = ragStateService;
            _mcpService = mcpService;

            // Runs the interactive flow of password, save path and export. Direct callers use
            // StartDirectExportAsync instead.
            StartExportCommand = new RelayCommand(async _ => await StartProcessAsync());
            CancelCommand = new RelayCommand(_ => ExecuteCancel());
            // explorer.exe with /select opens the containing folder with the file highlighted.
            // This happens only if the file exists, but the dialog closes with true either way.
            OpenFolderCommand = new RelayCommand(_ =>
            {
                if (File.Exists(_savedFilePath))
                {
                    AISuperBuild.Helpers.LogHelper.LogDebug($"[ExportWizard] Opening folder for file: {_savedFilePath}");
                    Process.Start("explorer.exe", $"/select,\"{_savedFilePath}\"");
                }
                Close(true);
            });
            // Close returns true, while ExecuteCancel returns false outside of an export.
            CloseCommand = new RelayCommand(_ => Close(true));
        }
        
        /// <summary>
        /// Marked async void, so callers cannot await it. The service calls run on a thread-pool
        /// thread, and the bound properties are written back on the UI dispatcher. An exception is
        /// logged and swallowed, and every property set inside the dispatcher block keeps its
        /// previous value.
        /// </summary>
        public async void InitializeCounts()
        {
            AISuperBuild.Helpers.LogHelper.LogDebug("[ExportWizard] InitializeCounts started...");
            StatusTitle = "Export Data Package";
            await Task.Run(async () =>
            {
                try
                {
                     // Initialization is awaited first so that GetAllFiles reads the RAG state
                     // after it has loaded.
                     await _ragStateService.InitializeAsync();
                     int aCount = _assistantService.GetAllAssistant().Count;
                     // Only models whose Status is Available are counted. For example, 5 models
                     // with 2 Available show "Total 2 items".
                     int mCount = _modelService.GetAllModels().Where(m => m.Status == ModelStatus.Available).Count();
                     int kCount = _ragStateService.GetAllFiles().Count;
                     int mcpCount = _mcpService.GetMCPAgentsList().Count();

                     AISuperBuild.Helpers.LogHelper.LogDebug($"[ExportWizard] Counts - Assistants: {aCount}, Models: {mCount}, KB: {kCount}");

                     // The bound properties are changed on the UI thread, because this block is
                     // reached from inside Task.Run.
                     System.Windows.Application.Current.Dispatcher.Invoke(() =>
                     {
                         AssistantsCountText = $"Total {aCount} items";
                         ModelsCountText = $"Total {mCount} items";
                         KBCountText = $"Total {kCount} items";
                         MCPAgentCountText = $"Total {mcpCount} items";

                         // Each category's checkbox is pre-set to whether it has any items, so an
                         // empty category starts unchecked.
                         HasAssistants = aCount > 0;
                         IncludeAssistants = HasAssistants;
                         
                         HasModels = mCount > 0;
                         IncludeModels = HasModels;

                         HasKnowledgeBase = kCount > 0;
                         IncludeKnowledgeBase = HasKnowledgeBase;

                         HasMCPAgent = mcpCount > 0;
                         IncludeMCPAgent = HasMCPAgent;
                         // Needed because the Include properties do not notify the view
                         // themselves.
                         OnPropertyChanged(nameof(IncludeAssistants));
                         OnPropertyChanged(nameof(IncludeModels));
                         OnPropertyChanged(nameof(IncludeKnowledgeBase));
                         OnPropertyChanged(nameof(IncludeMCPAgent));
                     });
                }
                catch (Exception ex) 
                {
                    AISuperBuild.Helpers.LogHelper.LogDebug($"[ExportWizard] Error initializing counts: {ex}");
                }
            });
        }

        /// <summary>
        /// Resets the progress display, then awaits the export service. There are three outcomes:
        /// on success it records the path and shows Completed; on OperationCanceledException it
        /// closes the dialog with false; on any other exception it shows Completed with "Export
        /// Failed" and the exception message.
        /// </summary>
        private async Task RunExportTaskAsync(string savePath, ExportOptionsResult options)
        {
            AISuperBuild.Helpers.LogHelper.LogDebug($"[ExportWizard] RunExportTaskAsync started. Target: {savePath}");
            AISuperBuild.Helpers.LogHelper.LogDebug($"[ExportWizard] Options - Assistant: {options.IncludeAssistants}, Models: {options.IncludeModels}, KB: {options.IncludeKnowledgeBase}");

            CurrentState = ExportWizardState.Progress;
            ProgressTitle = "Exporting...0%";
            StatusMessage = "Preparing data...";
            ProgressValue = 0;
            // Created after the state switch, so a cancel that arrives between the two lines calls
            // ExecuteCancel while _cts still holds the previous run's source, or null.
            _cts = new CancellationTokenSource();

            try
            {
                // Progress<T> posts each report to the context it was created on, so on the UI
                // thread the updates reach the bindings there. For example, a report of
                // ("Compressing", 40) sets ProgressValue to 40 and ProgressTitle to
                // "Exporting...40%".
                var progress = new Progress<(string message, int percent)>(report =>
                {
                    StatusMessage = report.message;
                    ProgressValue = report.percent;
                    ProgressTitle = $"Exporting...{report.percent}%";
                });

                await _exportService.ExecuteExportAsync(
                    options, 
                    savePath, 
                    progress, 
                    _cts.Token
                );

                _savedFilePath = savePath;
                StatusTitle = "Export Success";
                StatusMessage = $"File saved to:\n{savePath}";
                CurrentState = ExportWizardState.Completed;
                AISuperBuild.Helpers.LogHelper.LogDebug("[ExportWizard] Export completed successfully.");
            }
            catch (OperationCanceledException)
            {
                AISuperBuild.Helpers.LogHelper.LogDebug("[ExportWizard] Export operation cancelled by user.");
                // A cancelled export leaves no Completed screen: the dialog closes at once with
                // false.
                Close(false);
            }
            catch (Exception ex)
            {
                AISuperBuild.Helpers.LogHelper.LogDebug($"[ExportWizard] Export FAILED: {ex}");
                StatusTitle = "Export Failed";
                StatusMessage = ex.Message;
                // _savedFilePath is not set on this path, so OpenFolderCommand checks whatever
                // value the field already holds.
                CurrentState = ExportWizardState.Completed; 
            }
        }
        
        /// <summary>
        /// Steps run in this order: password (only if needed), save path, options, export. If
        /// either dialog is aborted, the method returns before CurrentState changes, so the wizard
        /// stays where it was.
        /// </summary>
        private async Task StartProcessAsync()
        {
            AISuperBuild.Helpers.LogHelper.LogDebug("[ExportWizard] StartProcessAsync triggered.");
            string? password = null;

            if (this.NeedEncryptionPassword)
            {
                // The password dialog needs no setup, so the configure callback is empty.
                password = await this._dialogService.ShowDialogAsync<ExportPasswordDialogViewModel, string>(
                    vm => { });
                
                if (string.IsNullOrEmpty(password)) 
                {
                    AISuperBuild.Helpers.LogHelper.LogDebug("[ExportWizard] Export cancelled because password setup was aborted.");
                    return;
                }
            }

            // The default name is "Backup_" followed by the current date as yyyyMMdd and ".zip".
            string defaultFileName = $"Backup_{DateTime.Now:yyyyMMdd}.zip";
            string? savePath = _fileDialogService.ShowSaveDialog(defaultFileName, "ZIP Files|*.zip");

            if (string.IsNullOrEmpty(savePath)) 
            {
                AISuperBuild.Helpers.LogHelper.LogDebug("[ExportWizard] Save dialog cancelled.");
                return;
            }

            // Copies the checkbox values as they are at this moment. EncryptionPassword is null
            // when no password was requested.
            var options = new ExportOptionsResult
            {
                IncludeAssistants = this.IncludeAssistants,
                IncludeModels = this.IncludeModels,
                IncludeKnowledgeBase = this.IncludeKnowledgeBase,
                IncludeMCPAgent = this.IncludeMCPAgent,
                EncryptionPassword = password
            };

            await RunExportTaskAsync(savePath, options);
        }

        /// <summary>
        /// Skips both the password and save dialogs. The caller supplies the path and options and
        /// gets the same progress, completion and cancel handling.
        /// </summary>
        public async Task StartDirectExportAsync(string savePath, ExportOptionsResult options)
        {
            await RunExportTaskAsync(savePath, options);
        }

        /// <summary>
        /// During Progress, this only signals the token. The dialog closes later, when
        /// ExecuteExportAsync throws OperationCanceledException into RunExportTaskAsync. In any
        /// other state, the dialog closes at once with false.
        /// </summary>
        private void ExecuteCancel()
        {
            AISuperBuild.Helpers.LogHelper.LogDebug($"[ExportWizard] ExecuteCancel called. CurrentState: {CurrentState}");

            if (CurrentState == ExportWizardState.Progress)
            {
                AISuperBuild.Helpers.LogHelper.LogDebug("[ExportWizard] Cancelling CTS...");
                _cts?.Cancel();
                // The state transition is handled in the catch block of RunExportTaskAsync
            }
            else
            {
                this.Close(false);
            }
        }
    }
}
