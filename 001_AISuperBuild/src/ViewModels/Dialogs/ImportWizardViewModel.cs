/*
 * Several dialog view models live here, each closing with a typed result. ImportWizardViewModel
 * drives a zip import. AnalyzeZipAsync must run first: it checks whether the archive is encrypted,
 * asks for a password if it is, and has the import service extract and count the contents. The
 * user then picks sections, and StartImportCommand runs the import with progress reporting and
 * cancellation. The extraction path is shared state that every exit route hands to the service's
 * Cleanup. The other dialogs are a self-closing info box, a message box, a model download monitor
 * that follows a ModelItem, and a new-evaluation picker built from available models.
 */
using AISuperBuild.Commands;
using AISuperBuild.Helpers;
using AISuperBuild.Models;
using AISuperBuild.Models.Dialogs;
using AISuperBuild.Services;
using AISuperBuild.Services.Dialog;
using AISuperBuild.Services.Model;
using AISuperBuild.Services.ModelService;
using AISuperBuild.Services.UI;
using AISuperBuild.ViewModels;
using AISuperBuild.ViewModels.Dialogs;
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;

namespace AISuperBuild.ViewModels.Dialogs
{
    /// <summary>
    /// The wizard moves through CurrentState in the order Analyzing, Selection, Progress,
    /// Completed. It closes with true only after a successful import.
    /// </summary>
    public class ImportWizardViewModel : DialogViewModelBase<bool>
    {
        private readonly IFileDialogService _fileDialogService;
        private readonly IImportExecutionService _importService;
        private readonly IDialogService _dialogService;
        /// <summary>
        /// A new source is created for each import run. ExecuteCancel cancels it only while
        /// CurrentState is Progress.
        /// </summary>
        private CancellationTokenSource? _cts;
        
        // 绑定屬性
        private ImportWizardState _currentState;
        /// <summary>
        /// These counts feed the computed *StatusText properties. Setting a count does not notify
        /// those texts, so AnalyzeZipAsync raises their change events itself after it assigns the
        /// counts.
        /// </summary>
        private int _assistantsCount;
        private int _modelsCount;
        private int _kbCount;
        private int _mcpAgentCount;
        /// <summary>
        /// These flags hold what the analysis found. StartImportAsync ANDs them with the matching
        /// Include* choice, so a section the analysis did not find is never imported.
        /// </summary>
        private bool _hasAssistants;
        private bool _hasModels;
        private bool _hasKnowledgeBase;
        private bool _hasMCPAgents;
        private bool _isSetupMode;
        private double _progressValue;
        private string _statusMessage = "Analyzing file...";
        private string _progressTitle = "Importing...";
        /// <summary>
        /// This stays empty until AnalyzeZipAsync stores the service's temp path. CloseDialog
        /// passes it to Cleanup whatever its value is.
        /// </summary>
        private string _tempExtractPath = string.Empty;

        public ImportWizardState CurrentState { get => _currentState; set => SetProperty(ref _currentState, value); }
        public int AssistantsCount { get => _assistantsCount; set => SetProperty(ref _assistantsCount, value); }
        public int ModelsCount { get => _modelsCount; set => SetProperty(ref _modelsCount, value); }
        public int KBCount { get => _kbCount; set => SetProperty(ref _kbCount, value); }
        public int MCPAgentCount { get => _mcpAgentCount; set => SetProperty(ref _mcpAgentCount, value); }

        /// <summary>
        /// Example: AssistantsCount 3 gives "3 Items", and 0 or any negative value gives "Not
        /// found".
        /// </summary>
        public string AssistantsStatusText => AssistantsCount > 0 ? $"{AssistantsCount} Items" : "Not found";
        public string ModelsStatusText => ModelsCount > 0 ? $"{ModelsCount} Items" : "Not found";
        public string KBStatusText => KBCount > 0 ? $"{KBCount} Items" : "Not found";
        public string MCPAgentStatusText => MCPAgentCount > 0 ? $"{MCPAgentCount} Items" : "Not found";

        public bool HasAssistants { get => _hasAssistants; set => SetProperty(ref _hasAssistants, value); }
        public bool HasModels { get => _hasModels; set => SetProperty(ref _hasModels, value); }
        public bool HasKnowledgeBase { get => _hasKnowledgeBase; set => SetProperty(ref _hasKnowledgeBase, value); }
        public bool HasMCPAgents { get => _hasMCPAgents; set => SetProperty(ref _hasMCPAgents, value); }

        /// <summary>
        /// The Include* properties are plain auto-properties that raise no change events.
        /// AnalyzeZipAsync therefore raises PropertyChanged for them by hand after resetting them.
        /// </summary>
        public bool IncludeAssistants { get; set; } = true;

        public bool IncludeModels { get; set; } = true;

        public bool IncludeKnowledgeBase { get; set; } = true;

        public bool IncludeMCPAgents { get; set; } = true;

        /// <summary>
        /// Setup mode makes the analysis reject packages that fail ValidateZipStructure, and it is
        /// forwarded to the service in ImportOptions. Changing it also notifies IsSelectionAllowed,
        /// which is derived from it.
        /// </summary>
        public bool IsSetupMode
        {
            get => _isSetupMode;
            set
            {
                if (SetProperty(ref _isSetupMode, value))
                {
                    OnPropertyChanged(nameof(IsSelectionAllowed));
                }
            }
        }

        public bool IsSelectionAllowed => !IsSetupMode;

        public string StatusMessage { get => _statusMessage; set => SetProperty(ref _statusMessage, value); }
        public double ProgressValue { get => _progressValue; set => SetProperty(ref _progressValue, value); }
        public string ProgressTitle { get => _progressTitle; set => SetProperty(ref _progressTitle, value); }

        public ICommand StartImportCommand { get; }
        public ICommand CancelCommand { get; }
        public ICommand CloseCommand { get; }
        public ICommand DownloadLogCommand { get; }
        public AIModelManagerViewModel AIModelManager { get; }

        /// <summary>
        /// Each command is a thin wrapper. StartImportAsync handles its own exceptions, so the
        /// async lambda does not need to catch anything.
        /// </summary>
        public ImportWizardViewModel(IFileDialogService fileDialogService, IImportExecutionService importService, IDialogService dialogService, AIModelManagerViewModel aiModelManager)
            : base("Import Wizard")
        {
            _fileDialogService = fileDialogService;
            _importService = importService;
            _dialogService = dialogService;
            AIModelManager = aiModelManager;

            StartImportCommand = new RelayCommand(async (_) => await StartImportAsync());
            CancelCommand = new RelayCommand((_) => ExecuteCancel());
            CloseCommand = new RelayCommand((_) => CloseDialog(true));
            DownloadLogCommand = new RelayCommand(_ => ExecuteDownloadLog());
        }

        /// <summary>
        /// This is the public entry point and must finish before the user can start an import.
        /// Every failure path closes the dialog with false. On success it leaves the wizard in
        /// Selection with counts, flags and Include* defaults filled in.
        /// </summary>
        public async Task AnalyzeZipAsync(string zipPath)
        {
            CurrentState = ImportWizardState.Analyzing;
            StatusMessage = "Analyzing file structure...";

            LogHelper.LogDebug("[ImportWizard] Analyzing zip file: " + zipPath);

            string? decryptionPassword = null;
            bool isEncrypted = false;

            // The encryption check runs on the thread pool so the UI stays responsive. Its result
            // comes back through the assignment inside the lambda.
            await Task.Run(() => isEncrypted = _importService.IsZipEncrypted(zipPath));

            if (isEncrypted)
            {
                LogHelper.LogDebug("[ImportWizard] File is encrypted. Prompting for password.");
                try
                {
                    // The configuration callback leaves the password dialog at its defaults. If
                    // showing the dialog throws, the exception is only logged, the password stays
                    // null, and the check below cancels the import.
                    decryptionPassword = await _dialogService.ShowDialogAsync<ImportPasswordDialogViewModel, string?>((vm) =>
                    {
                        return;
                    });
                    LogHelper.LogDebug("[ImportWizard] Password dialog closed.");
                }
                catch (Exception ex)
                {
                    LogHelper.LogDebug($"[ImportWizard] CRITICAL: Failed to show dialog: {ex}");
                }

                // A null or empty password covers both a dismissed dialog and a failed one.
                // Nothing has been extracted yet at this point, so CloseDialog's cleanup gets the
                // still-empty path.
                if (string.IsNullOrEmpty(decryptionPassword))
                {
                    LogHelper.LogDebug("[ImportWizard] Import cancelled (Password required).");
                    CloseDialog(false);
                    return;
                }
            }

            StatusMessage = "Extracting and Analyzing...";

            try
            {
                // The password is null for an unencrypted archive, and the service receives it
                // unchanged.
                var result = await _importService.AnalyzeZipAsync(zipPath, decryptionPassword);
                // The temp path is stored right away so every later exit, including the catch
                // block, cleans up the extracted files.
                _tempExtractPath = result.TempPath;

                LogHelper.LogDebug("[ImportWizard] Analysis Result - TempPath: " + _tempExtractPath);
                LogHelper.LogDebug($"[ImportWizard] Found - " +
                    $"Assistants: {result.AssistantsCount}, " +
                    $"Models: {result.ModelsCount}, " +
                    $"KB: {result.KnowledgeBaseCount}, " +
                    $"MCP: {result.MCPAgentsCount}");
                LogHelper.LogDebug($"[ImportWizard] Flags - " +
                    $"HasAppInfo: {result.HasAppInfo}, " +
                    $"HasAssistants: {result.HasAssistants}, " +
                    $"HasModels: {result.HasModels}, " +
                    $"HasMCP: {result.HasMCPAgents}");

                HasAssistants = result.HasAssistants;
                HasModels = result.HasModels;
                HasKnowledgeBase = result.HasKnowledgeBase;
                HasMCPAgents = result.HasMCPAgents;

                AssistantsCount = result.AssistantsCount;
                ModelsCount = result.ModelsCount;
                KBCount = result.KnowledgeBaseCount;
                MCPAgentCount = result.MCPAgentsCount;

                OnPropertyChanged(nameof(AssistantsStatusText));
                OnPropertyChanged(nameof(ModelsStatusText));
                OnPropertyChanged(nameof(KBStatusText));
                OnPropertyChanged(nameof(MCPAgentStatusText));

                // In setup mode an incomplete package stops the wizard here, before the Selection
                // step is ever shown.
                if (IsSetupMode)
                {
                    if (!ValidateZipStructure(result))
                    {
                        LogHelper.LogDebug("[ImportWizard] Validation failed in Setup Mode. Missing required components.");
                        // Cleanup runs here because this path calls Close directly rather than
                        // CloseDialog.
                        _importService.Cleanup(_tempExtractPath);

                        await _dialogService.ShowDialogAsync<MessageDialogViewModel, bool?>((vm) =>
                        {
                            vm.Title = "Invalid Data Package";
                            vm.Message = "The imported file is missing required components (App Info, Assistant, or Models).\nPlease ensure you are using a valid backup file.";
                            return;
                        });

                        Close(false);
                        return;
                    }
                }        

                // Each Include* option starts checked only when its section exists, so a missing
                // section starts unchecked.
                IncludeAssistants = HasAssistants;
                IncludeModels = HasModels;
                IncludeKnowledgeBase = HasKnowledgeBase;
                IncludeMCPAgents = HasMCPAgents;
                OnPropertyChanged(nameof(IncludeAssistants));
                OnPropertyChanged(nameof(IncludeModels));
                OnPropertyChanged(nameof(IncludeKnowledgeBase));
                OnPropertyChanged(nameof(IncludeMCPAgents));

                CurrentState = ImportWizardState.Selection;
                LogHelper.LogDebug("[ImportWizard] Moved to Selection state.");
            }
            catch (Exception ex)
            {
                // The message match is case-sensitive. A message containing "password",
                // "Authentication" or "Wrong" is replaced by the generic text; for example "Wrong
                // password" shows as "Incorrect password or corrupted file."
                string errorMsg = ex.Message;

                if (ex.Message.Contains("password") || ex.Message.Contains("Authentication") || ex.Message.Contains("Wrong"))
                {
                    errorMsg = "Incorrect password or corrupted file.";
                }

                LogHelper.LogDebug($"[ImportWizard] Analysis Failed: {ex}");
                StatusMessage = "Analysis Failed: " + errorMsg;
                
                await _dialogService.ShowDialogAsync<MessageDialogViewModel, bool?>((vm) =>
                {
                    vm.Title = "Import Error";
                    vm.Message = "Failed to analyze file: " + errorMsg;
                    return;
                });
                // CloseDialog also removes any files extracted before the failure, because
                // _tempExtractPath was set as soon as the analysis returned.
                CloseDialog(false);
            }
        }

        /// <summary>
        /// This needs the extraction path from AnalyzeZipAsync. It moves to Progress, runs the
        /// service with the chosen options, reloads model configurations, shows the summary and
        /// then closes.
        /// </summary>
        private async Task StartImportAsync()
        {
            LogHelper.LogDebug("[ImportWizard] StartImportAsync triggered.");
            CurrentState = ImportWizardState.Progress;
            ProgressTitle = "Importing...0%";
            StatusMessage = "Starting...";
            ProgressValue = 0;

            // The token from this source reaches ExecuteImportAsync, which is how ExecuteCancel
            // can stop the run.
            _cts = new CancellationTokenSource();

            var options = new ImportOptions
            {
                ImportAssistants = IncludeAssistants && HasAssistants,
                ImportModels = IncludeModels && HasModels,
                ImportKnowledgeBase = IncludeKnowledgeBase && HasKnowledgeBase,
                ImportMCPAgents = IncludeMCPAgents && HasMCPAgents,
                IsSetupMode = IsSetupMode
            };

            LogHelper.LogDebug($"[ImportWizard] Options - Assistants: {options.ImportAssistants}, Models: {options.ImportModels}, KB: {options.ImportKnowledgeBase}");

            try
            {
                // Progress<T> captures the synchronization context present when it is created.
                // When it is created on the UI thread, each report is posted back there, so the
                // bound properties can be set directly. Example: ("Copying", 40) sets
                // ProgressValue to 40 and the title to "Importing...40%".
                var progress = new Progress<(string message, int percentage)>(report =>
                {
                    StatusMessage = report.message;
                    ProgressValue = report.percentage;
                    ProgressTitle = $"Importing...{report.percentage}%";
                });

                var summary = await _importService.ExecuteImportAsync(_tempExtractPath, options, progress, _cts.Token);

                LogHelper.LogDebug("[ImportWizard] Execution completed successfully.");

                StatusMessage = "Reloading configurations...";
                // Configurations are reloaded before the summary is shown, so the model manager
                // already reflects the imported data.
                await AIModelManager.RefreshConfigurationsAsync();

                // The summary dialog is awaited, so the wizard closes only after the user
                // dismisses it.
                await _dialogService.ShowDialogAsync<ImportResultDialogViewModel, bool>((vm) =>
                {
                    vm.Initialize(summary);
                    return;
                });

                StatusMessage = "Import completed successfully!";
                CurrentState = ImportWizardState.Completed;

                CloseDialog(true);
            }
            catch (OperationCanceledException)
            {
                LogHelper.LogDebug("[ImportWizard] Import operation cancelled by user.");
                CloseDialog(false);
            }
            catch (Exception ex)
            {
                LogHelper.LogDebug($"[ImportWizard] Import Execution Error: {ex}");
                StatusMessage = "Error: " + ex.Message;
                CurrentState = ImportWizardState.Completed;
            }
        }

        /// <summary>
        /// During Progress this only requests cancellation, and the dialog closes once
        /// ExecuteImportAsync throws OperationCanceledException. In any other state it closes the
        /// dialog immediately with false.
        /// </summary>
        private void ExecuteCancel()
        {
            LogHelper.LogDebug($"[ImportWizard] ExecuteCancel called. CurrentState: {CurrentState}");
            if (CurrentState == ImportWizardState.Progress)
            {
                _cts?.Cancel();
            }
            else
            {
                CloseDialog(false);
            }
        }

        /// <summary>
        /// Every wizard exit goes through here except the setup-mode validation failure, which
        /// calls Cleanup and Close itself.
        /// </summary>
        private void CloseDialog(bool result)
        {
            LogHelper.LogDebug($"[ImportWizard] Closing dialog. Result: {result}. Cleaning up temp path: {_tempExtractPath}");
            _importService.Cleanup(_tempExtractPath);
            Close(result);
        }

        /// <summary>
        /// The package must have app info, assistants, models and a knowledge base. MCP agents are
        /// optional.
        /// </summary>
        private bool ValidateZipStructure(ImportAnalysisResult result)
        {
            if (!result.HasAppInfo)
            {
                return false;
            }

            if (!result.HasAssistants || !result.HasModels || !result.HasKnowledgeBase)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// This copies debug_log.txt from the application base directory to a location the user
        /// picks, overwriting any existing file. If the save dialog returns null or empty, nothing
        /// is copied. Any exception, such as a locked file, is reported in a message box.
        /// </summary>
        private void ExecuteDownloadLog()
        {
            try
            {
                string baseDir = AppDomain.CurrentDomain.BaseDirectory;
                string logFilePath = Path.Combine(baseDir, "debug_log.txt");

                if (!File.Exists(logFilePath))
                {
                    MessageBox.Show("No log file found to download.", "Info", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }
                // The name uses the local time formatted as year, month, day, then hour, minute,
                // second.
                string defaultFileName = $"ImportLog_{DateTime.Now:yyyyMMdd_HHmmss}.txt";

                string filter = "Text Files|*.txt";

                string savePath = _fileDialogService.GetSaveFilePath("Download Import Log", defaultFileName, filter);

                if (!string.IsNullOrEmpty(savePath))
                {
                    File.Copy(logFilePath, savePath, true);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Failed to save log: " + ex.Message,
                                "Error",
                                MessageBoxButton.OK,
                                MessageBoxImage.Error);
            }
        }
    }

    /// <summary>
    /// The close timer starts in the constructor, so this dialog closes itself with true about two
    /// seconds after it is created, whether or not it was shown.
    /// </summary>
    public class InfoDialogViewModel : DialogViewModelBase<bool>
    {
        private string _message;
        public string Message
        {
            get => _message;
            set => SetProperty(ref _message, value);
        }

        public InfoDialogViewModel() : base(string.Empty)
        {
            StartAutoCloseTimer();
        }

        /// <summary>
        /// This is fire-and-forget. The constructor cannot await it, so the delay runs in the
        /// background.
        /// </summary>
        private async void StartAutoCloseTimer()
        {
            await Task.Delay(2000);
            Close(true);
        }
    }

    /// <summary>
    /// Callers set Message in the ShowDialogAsync configuration callback before the dialog appears.
    /// OkCommand closes it with true.
    /// </summary>
    public class MessageDialogViewModel : DialogViewModelBase<bool?>
    {
        public string Message { get; set; } = string.Empty;

        public ICommand OkCommand { get; }

        public MessageDialogViewModel()
            : base("Message")
        {
            OkCommand = new RelayCommand((_) => Close(true));
        }
    }

    /// <summary>
    /// The dialog follows a ModelItem through its PropertyChanged event, which is attached in the
    /// constructor. The owner must call StartDownload to create the job, and Dispose to detach the
    /// handler. It closes with true when the status becomes Available and with false on
    /// DownloadFailed or Cancel.
    /// </summary>
    public class ModelDownloadDialogViewModel : DialogViewModelBase<bool>, IDisposable
    {
        private readonly ModelItem _model;
        private readonly IModelPipelineService _pipelineService;

        /// <summary>
        /// A null FullName is shown as "Unknown".
        /// </summary>
        public string ModelName => _model.ModelInfo.FullName ?? "Unknown";
        public int ProgressValue => _model.Progress;

        public string ProgressTitle => $"Downloading...{_model.Progress}%";

        public ICommand CancelCommand { get; }

        public ModelDownloadDialogViewModel(ModelItem model, IModelPipelineService pipelineService)
            : base("Downloading Model")
        {
            _model = model;
            _pipelineService = pipelineService;
            _model.PropertyChanged += Model_PropertyChanged;

            CancelCommand = new RelayCommand(_ => ExecuteCancel());
        }

        public void StartDownload()
        {
            _pipelineService.CreateDownloadJob(_model);
        }

        /// <summary>
        /// Progress changes are passed on as this dialog's own two properties. Status values other
        /// than Available and DownloadFailed leave the dialog open.
        /// </summary>
        private void Model_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(ModelItem.Progress))
            {
                OnPropertyChanged(nameof(ProgressValue));
                OnPropertyChanged(nameof(ProgressTitle));
            }
            else if (e.PropertyName == nameof(ModelItem.Status))
            {
                if (_model.Status == ModelStatus.Available)
                {
                    Close(true);
                }
                else if (_model.Status == ModelStatus.DownloadFailed)
                {
                    Close(false);
                }
            }
        }

        /// <summary>
        /// This closes the dialog with false. The ModelItem handler stays attached until Dispose is
        /// called.
        /// </summary>
        private void ExecuteCancel()
        {
            Close(false);
        }

        public void Dispose()
        {
            _model.PropertyChanged -= Model_PropertyChanged;
        }
    }

    /// <summary>
    /// The option lists are built once, in the constructor, from models whose status is Available.
    /// The dialog returns a NewEvaluationDialogResult whose Confirmed field tells OK apart from
    /// Cancel.
    /// </summary>
    public class NewEvaluationDialogViewModel : DialogViewModelBase<NewEvaluationDialogResult>
    {
        private readonly IModelService _modelService;

        public ObservableCollection<string> LlmOptions { get; }
        public ObservableCollection<string> EmbeddingOptions { get; }
        public ObservableCollection<string> RerankerOptions { get; }
        private string _description = string.Empty;

        private string? _selectedLlm;
        public string? SelectedLlm
        {
            get => _selectedLlm;
            // Each selection setter re-checks EvaluateCommand's CanExecute. The cast assumes the
            // command is the RelayCommand created in the constructor.
            set { if (SetProperty(ref _selectedLlm, value)) ((RelayCommand)EvaluateCommand).RaiseCanExecuteChanged(); }
        }

        private string? _selectedEmbedding;
        public string? SelectedEmbedding
        {
            get => _selectedEmbedding;
            set { if (SetProperty(ref _selectedEmbedding, value)) ((RelayCommand)EvaluateCommand).RaiseCanExecuteChanged(); }
        }

        private string? _selectedReranker;
        public string? SelectedReranker
        {
            get => _selectedReranker;
            set { if (SetProperty(ref _selectedReranker, value)) ((RelayCommand)EvaluateCommand).RaiseCanExecuteChanged(); }
        }

        public string Description
        {
            get => _description;
            set => SetProperty(ref _description, value);
        }

        private bool _isAdvancedAllowed = false;
        public bool IsAdvancedAllowed
        {
            get => _isAdvancedAllowed;
            set => SetProperty(ref _isAdvancedAllowed, value);
        }

        private bool _isSimpleMethod = true;
        public bool IsSimpleMethod
        {
            get => _isSimpleMethod;
            set
            {
                if (SetProperty(ref _isSimpleMethod, value))
                {
                    OnPropertyChanged(nameof(IsAdvancedMethod));
                }
            }
        }

        // 绑定到第二个选项的反向属性 (IsAdvanced = !IsSimple)
        public bool IsAdvancedMethod
        {
            // Setting this to true sets IsSimpleMethod to false, which raises notifications for
            // both properties.
            get => !_isSimpleMethod;
            set => IsSimpleMethod = !value;
        }

        public ICommand EvaluateCommand { get; }
        public ICommand CancelCommand { get; }

        public NewEvaluationDialogViewModel(IModelService modelService)
            : base("New Evaluation")
        {
            _modelService = modelService;

            EvaluateCommand = new RelayCommand(_ => OnEvaluate(), _ => CanEvaluate());
            CancelCommand = new RelayCommand(_ => OnCancel());

            // 初始化选项列表
            var readyModels = _modelService.GetAllModels()
                                           .Where(m => m.Status == ModelStatus.Available).ToList();

            // Models are sorted into the three lists by exact ModelType strings. A model with any
            // other type appears in no list.
            var llms = readyModels.Where(m => m.ModelInfo.ModelType == "chat_model")
                                  .Select(m => m.ModelInfo.FullName);

            var embeddings = readyModels.Where(m => m.ModelInfo.ModelType == "embedding_model")
                                        .Select(m => m.ModelInfo.FullName);

            var rerankers = readyModels.Where(m => m.ModelInfo.ModelType == "ranker_model")
                                       .Select(m => m.ModelInfo.FullName);

            // Each query runs once here over the already-filtered readyModels list, and its
            // results are copied into the collection.
            LlmOptions = new ObservableCollection<string>(llms ?? Enumerable.Empty<string>());
            EmbeddingOptions = new ObservableCollection<string>(embeddings ?? Enumerable.Empty<string>());
            RerankerOptions = new ObservableCollection<string>(rerankers ?? Enumerable.Empty<string>());
        }

        /// <summary>
        /// All three selections must be non-empty before Evaluate is enabled.
        /// </summary>
        private bool CanEvaluate()
        {
            return !string.IsNullOrEmpty(SelectedLlm) &&
                   !string.IsNullOrEmpty(SelectedEmbedding) &&
                   !string.IsNullOrEmpty(SelectedReranker);
        }

        /// <summary>
        /// This flag makes OnEvaluate close the dialog only once. Any later invocation returns
        /// early.
        /// </summary>
        private bool _isSubmitted = false;

        private void OnEvaluate()
        {
            if (_isSubmitted) return;
            _isSubmitted = true;
            (EvaluateCommand as RelayCommand)?.RaiseCanExecuteChanged();

            var result = new NewEvaluationDialogResult
            {
                Confirmed = true,
                SelectedLlm = this.SelectedLlm,
                SelectedEmbedding = this.SelectedEmbedding,
                SelectedReranker = this.SelectedReranker,
                Description = this.Description,
                EvaluationMethod = this.IsSimpleMethod ? "briveria" : "intel"
            };

            Close(result);
        }

        private void OnCancel()
        {
            // On cancel the result has Confirmed false, and every other field keeps its default
            // value.
            Close(new NewEvaluationDialogResult { Confirmed = false });
        }
    }
}
