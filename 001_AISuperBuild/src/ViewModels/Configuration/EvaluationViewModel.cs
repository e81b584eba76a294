/*
 * Lists stored evaluation reports with in-memory paging, runs new evaluations through a chain of
 * dialogs, and exports selected reports to an Excel workbook. LoadHistoryData fills
 * _allSourceItems from storage. UpdateDisplayList then copies the current page slice into
 * DisplayList, which also drives the header checkbox and whether export is enabled. Dataset and
 * API settings are read from LocalConfig into the _config* fields at construction and refreshed
 * when the dataset dialog is confirmed, and StartNewEvaluationAsync builds its request from those
 * fields. Export reads the selected rows of the visible page, builds the workbook on a background
 * task and reports progress through a dialog, with cancellation through _exportCts.
 */
using AISuperBuild.Commands;
using AISuperBuild.Helpers;
using AISuperBuild.Models;
using AISuperBuild.Models.Dialogs;
using AISuperBuild.Services.Configuration;
using AISuperBuild.Services.Dialog;
using AISuperBuild.Services.Evaluation;
using AISuperBuild.Services.RAG;
using AISuperBuild.Services.UI;
using AISuperBuild.ViewModels.Dialogs;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;

namespace AISuperBuild.ViewModels.Configuration;

/// <summary>
/// Evaluation Configuration ViewModel (Integrated Paginated List + Details Navigation)
/// </summary>
public class EvaluationViewModel : BaseViewModel, INavigationAware, INavigationEvents
{
    // Services
    private readonly IFileDialogService _fileDialogService;
    private readonly IDialogService _dialogService;
    private readonly IConfigService _configService;
    /// <summary>
    /// The evaluation service; only its health check is called here, before a new run is offered.
    /// </summary>
    private readonly IEvaluationService _grpcService;
    private readonly IRAGStateService _ragStateService;
    private readonly IEvaluationStorageService _storageService;
    /// <summary>
    /// Working copy of the dataset path, method and API settings. These fields, not LocalConfig,
    /// feed each new evaluation request; they are filled in the constructor and again after the
    /// dataset dialog is confirmed.
    /// </summary>
    private string? _configDatasetPath = string.Empty;
    private string? _configEvaluationMethod = "simple";
    private string? _configApiType;
    private string? _configApiEndpoint;
    private string? _configApiKey;
    private string? _configApiModel;
    private string? _configApiVersion;

    // Data List
    public ObservableCollection<EvaluationItem> DisplayList { get; } = new();
    /// <summary>
    /// Every loaded report in storage order, with runs finished in this session inserted at index
    /// 0; DisplayList only ever holds one page slice of it.
    /// </summary>
    private List<EvaluationItem> _allSourceItems = new();

    // Properties
    private bool? _isAllSelected = false;
    /// <summary>
    /// Three-state header checkbox: true or false is applied to the rows of the current page only,
    /// while null is stored without touching any row.
    /// </summary>
    public bool? IsAllSelected
    {
        get => _isAllSelected;
        set
        {
            if (SetProperty(ref _isAllSelected, value))
            {
                if (!value.HasValue)
                {
                    return;
                }

                foreach (var item in DisplayList)
                {
                    item.IsSelected = value.Value;
                }

                // Recomputes the state from the rows, so setting true on an empty page ends with
                // false.
                UpdateSelectionStatus();
            }
        }
    }

    // Pagination Properties
    private int _totalItems;
    /// <summary>
    /// Setting the count raises change notices for the page text and page count, which are derived
    /// and have no fields of their own.
    /// </summary>
    public int TotalItems
    {
        get => _totalItems;
        private set
        {
            if (SetProperty(ref _totalItems, value))
            {
                OnPropertyChanged(nameof(PaginationText));
                OnPropertyChanged(nameof(TotalPages));
            }
        }
    }

    private int _currentPage = 1;
    /// <summary>
    /// The range is kept by the Previous and Next commands' CanExecute (page above 1, page below
    /// TotalPages), not by this setter; a change re-evaluates both commands and re-slices
    /// DisplayList.
    /// </summary>
    public int CurrentPage
    {
        get => _currentPage;
        set
        {
            if (SetProperty(ref _currentPage, value))
            {
                (PreviousPageCommand as RelayCommand)?.RaiseCanExecuteChanged();
                (NextPageCommand as RelayCommand)?.RaiseCanExecuteChanged();
                UpdateDisplayList();
            }
        }
    }

    public List<int> PageSizeOptions { get; } = new() { 10, 20, 50 };

    private int _pageSize = 10;
    /// <summary>
    /// Changing the size returns to page 1. The explicit refresh afterwards is needed because
    /// CurrentPage only re-slices when its value actually changes, for example when already on page
    /// 1.
    /// </summary>
    public int PageSize
    {
        get => _pageSize;
        set
        {
            if (SetProperty(ref _pageSize, value))
            {
                CurrentPage = 1;
                UpdateDisplayList();
            }
        }
    }

    /// <summary>
    /// Rounds up: 23 items at 10 per page gives ceil(2.3) = 3 pages, and 0 items gives 0.
    /// </summary>
    public int TotalPages => (int)Math.Ceiling((double)TotalItems / PageSize);

    /// <summary>
    /// Range of the visible rows. For page 3, size 10 and 23 items: (3-1)*10+1 = 21 and min(30, 23)
    /// = 23, giving "21-23 of 23".
    /// </summary>
    public string PaginationText => $"{(CurrentPage - 1) * PageSize + 1}-{Math.Min(CurrentPage * PageSize, TotalItems)} of {TotalItems}";

    // Navigation
    public Action<Type, object?>? Navigate { get; set; }

    // Commands
    public ICommand PreviousPageCommand { get; }
    public ICommand NextPageCommand { get; }
    public ICommand NewEvaluationCommand { get; }
    public ICommand ExportCommand { get; }
    public ICommand DatasetCommand { get; }
    public ICommand EditDescriptionCommand { get; }
    public ICommand ViewDetailsCommand { get; }
    public ICommand DeleteItemCommand { get; }
    public ICommand SortCommand { get; }

    /// <summary>
    /// Cancellation source for the running export; a new one is made per export, and the background
    /// task disposes and clears it when it ends.
    /// </summary>
    private CancellationTokenSource? _exportCts;

    public EvaluationViewModel(IFileDialogService fileDialogService, IDialogService dialogService, IConfigService configService,
        IEvaluationService evaluationService, IRAGStateService ragStateService, IEvaluationStorageService storageService)
    {
        _fileDialogService = fileDialogService;
        _dialogService = dialogService;
        _configService = configService;
        _grpcService = evaluationService;
        _ragStateService = ragStateService;
        _storageService = storageService;

        // Both pager commands only change CurrentPage, whose setter does the refresh.
        PreviousPageCommand = new RelayCommand(_ => CurrentPage--, _ => CurrentPage > 1);
        NextPageCommand = new RelayCommand(_ => CurrentPage++, _ => CurrentPage < TotalPages);
        NewEvaluationCommand = new RelayCommand(async _ => await StartNewEvaluationAsync());
        // Export is enabled while any row on the current page is selected; UpdateSelectionStatus
        // asks the command to re-query this.
        ExportCommand = new RelayCommand(async _ => await ExportSelectedEvaluationsAsync(), _ => CanExport());
        DatasetCommand = new RelayCommand(async _ => await OpenDatasetDialogAsync());

        // Row-level commands receive the row as the command parameter. Anything that is not an
        // EvaluationItem becomes null here and is ignored by the handler.
        EditDescriptionCommand = new RelayCommand(async item => await EditDescriptionAsync(item as EvaluationItem));
        ViewDetailsCommand = new RelayCommand(item =>
        {
            if (item is EvaluationItem evalItem)
            {
                // The details page receives the report Id as its navigation parameter.
                Navigate?.Invoke(typeof(EvaluationDetailsViewModel), evalItem.Id);
            }
        });

        DeleteItemCommand = new RelayCommand(async item => await DeleteItemAsync(item as EvaluationItem));

        SortCommand = new RelayCommand(parameter => DataGridHelpers.SortByColumn(parameter));

        // Missing config values fall back to an empty dataset path, which blocks new runs, and to
        // the "simple" method.
        _configDatasetPath = configService.LocalConfig.LastUsedDatasetPath ?? string.Empty;
        _configEvaluationMethod = _configService.LocalConfig.LastEvaluationMethod ?? "simple";

        _configApiType = configService.LocalConfig.LastApiType;

        // The API type is matched case-insensitively. Any other value leaves endpoint, key, model
        // and version null, and these are sent as empty strings later.
        if (string.Equals(_configApiType, "Azure", StringComparison.OrdinalIgnoreCase))
        {
            _configApiEndpoint = configService.LocalConfig.AzureEndpoint;
            _configApiKey = configService.LocalConfig.AzureKey;
            _configApiModel = configService.LocalConfig.AzureModel;
            _configApiVersion = configService.LocalConfig.AzureApiVersion;
        }
        else if (string.Equals(_configApiType, "OpenAI", StringComparison.OrdinalIgnoreCase))
        {
            // OpenAI takes no endpoint or version here, so both are set empty.
            _configApiEndpoint = "";
            _configApiKey = configService.LocalConfig.OpenAiKey;
            _configApiModel = configService.LocalConfig.OpenAiModel;
            _configApiVersion = "";
        }

        // Load data and initialize
        LoadHistoryData();
        UpdateDisplayList();
    }

    // Determines whether the evaluation results can be exported
    private bool CanExport() => DisplayList.Any(item => item.IsSelected);

    /// <summary>
    /// Reloads from storage each time the page is shown again; the current page number is kept.
    /// </summary>
    public void OnNavigatedTo(object? parameter)
    {
        LoadHistoryData();
    }

    private void LoadHistoryData()
    {
        // Rebuilds from scratch; clearing first keeps repeated navigation from duplicating rows.
        _allSourceItems.Clear();
        var jsonFiles = _storageService.GetAllEvaluations();

        foreach (var data in jsonFiles)
        {
            // Each stored record becomes a row. Method "briveria" (any case) shows as "Simple" and
            // every other method as "Advanced". Model paths are cut to their file names, the
            // status is fixed to "Completed" and the score is cast to int. OnSelectionChanged
            // hooks the row back to UpdateSelectionStatus.
            _allSourceItems.Add(new EvaluationItem
            {
                Id = data.Id,
                Description = data.Description,
                Score = (int)data.Score,
                EvaluationMethod = string.Equals(data.Method, "briveria", StringComparison.OrdinalIgnoreCase) ? "Simple" : "Advanced",
                LlmModel = Path.GetFileName(data.LlmPath),
                EmbeddingModel = Path.GetFileName(data.EmbeddingPath),
                RerankerModel = Path.GetFileName(data.RerankerPath),
                Status = "Completed",
                OnSelectionChanged = UpdateSelectionStatus
            });
        }
        UpdateDisplayList();
    }

    // Opens the dataset settings dialog
    private async Task OpenDatasetDialogAsync()
    {
        var cfg = _configService.LocalConfig;
        // The dialog opens preloaded with the saved settings, defaulting to "simple" and "OpenAI"
        // when unset; a null or unconfirmed result changes nothing.
        var result = await _dialogService.ShowDialogAsync<DatasetDialogViewModel, DatasetDialogResult>(vm =>
        {
            vm.LoadExistingData(
                cfg.LastUsedDatasetPath,
                cfg.LastEvaluationMethod ?? "simple",
                cfg.LastApiType ?? "OpenAI",
                cfg.OpenAiKey,
                cfg.OpenAiModel,
                cfg.AzureEndpoint,
                cfg.AzureKey,
                cfg.AzureModel,
                cfg.AzureApiVersion
            );
        });

        if (result != null && result.Confirmed)
        {
            cfg.LastUsedDatasetPath = result.QaFilePath;
            cfg.LastEvaluationMethod = result.EvaluationMethod;

            // This is an exact, case-sensitive match on "advanced". In that case both the OpenAI
            // and the Azure credentials are stored, whichever type was chosen; any other method
            // clears all API settings to null.
            if (result.EvaluationMethod == "advanced")
            {
                cfg.LastApiType = result.ApiType;
                cfg.OpenAiKey = result.OpenAiKey;
                cfg.OpenAiModel = result.OpenAiModel;

                cfg.AzureEndpoint = result.AzureEndpoint;
                cfg.AzureKey = result.AzureKey;
                cfg.AzureModel = result.AzureModel;
                cfg.AzureApiVersion = result.AzureApiVersion;
            }
            else
            {
                cfg.LastApiType = null;
                cfg.OpenAiKey = null;
                cfg.OpenAiModel = null;
                cfg.AzureEndpoint = null;
                cfg.AzureKey = null;
                cfg.AzureModel = null;
                cfg.AzureApiVersion = null;
            }

            // Persisted before the in-memory fields are updated, so the fields then mirror what
            // was saved.
            await _configService.SaveLocalConfigAsync();

            _configDatasetPath = result.QaFilePath;
            _configEvaluationMethod = result.EvaluationMethod;
            if (result.EvaluationMethod == "advanced")
            {
                // The type is lower-cased here, while the constructor keeps the stored casing; the
                // request lower-cases it again either way.
                _configApiType = result.ApiType?.ToLower();
                // Any advanced type other than Azure is treated as OpenAI.
                if (string.Equals(result.ApiType, "Azure", StringComparison.OrdinalIgnoreCase))
                {
                    _configApiEndpoint = result.AzureEndpoint;
                    _configApiKey = result.AzureKey;
                    _configApiModel = result.AzureModel;
                    _configApiVersion = result.AzureApiVersion;
                }
                else
                {
                    _configApiEndpoint = "";
                    _configApiKey = result.OpenAiKey;
                    _configApiModel = result.OpenAiModel;
                    _configApiVersion = "";
                }
            }
            else
            {
                // An empty API type makes the next new-evaluation dialog disallow the advanced
                // method.
                _configApiType = "";
                _configApiEndpoint = "";
                _configApiKey = "";
                _configApiModel = "";
                _configApiVersion = "";
            }
        }
    }

    // List Logic
    private void UpdateDisplayList()
    {
        // The count is set first so TotalPages is current before the pager commands are
        // re-evaluated below.
        TotalItems = _allSourceItems.Count;

        // Slice for the current page: page 2 at size 10 skips 10 and takes up to 10, and a page
        // past the end yields an empty list.
        var itemsToShow = _allSourceItems
            .Skip((CurrentPage - 1) * PageSize)
            .Take(PageSize)
            .ToList();

        // The collection is refilled in place, as the property has no setter.
        DisplayList.Clear();
        foreach (var item in itemsToShow)
        {
            DisplayList.Add(item);
        }

        OnPropertyChanged(nameof(PaginationText));

        // Recomputes the header checkbox and export availability for the rows now shown, since
        // selection is stored on items that may now be off-page.
        UpdateSelectionStatus();

        (PreviousPageCommand as RelayCommand)?.RaiseCanExecuteChanged();
        (NextPageCommand as RelayCommand)?.RaiseCanExecuteChanged();
    }

    // One-by-one
    private void UpdateSelectionStatus()
    {
        // An empty page counts as not all selected. Writing the field through SetProperty with the
        // property name raises the change notice without running the setter, which would otherwise
        // push the value back onto every row.
        bool allSelected = DisplayList.Any() && DisplayList.All(i => i.IsSelected);

        SetProperty(ref _isAllSelected, allSelected, nameof(IsAllSelected));

        (ExportCommand as RelayCommand)?.RaiseCanExecuteChanged();
    }

    // Implementation of each command
    private async Task StartNewEvaluationAsync()
    {
        // Preconditions are checked in order, first a dataset path and then a reachable service,
        // and each failure shows a dialog and ends the run. Choosing "Go to Settings" opens the
        // dataset dialog but does not continue into a run.
        if (string.IsNullOrEmpty(_configDatasetPath))
        {
            bool goToSettings = await _dialogService.ShowDialogAsync<ConfirmDialogViewModel, bool>(vm =>
            {
                vm.Title = "No Dataset Found";
                vm.Message = "You haven't configured a dataset yet. Please upload a QA file before evaluating.";
                vm.ConfirmText = "Go to Settings";
            });

            if (goToSettings)
            {
                await OpenDatasetDialogAsync();
                return;
            }
            return;
        }

        bool isHealthy = await _grpcService.CheckHealthAsync();
        if (!isHealthy)
        {
            await _dialogService.ShowDialogAsync<WarningDialogViewModel, bool>(viewModel =>
            {
                viewModel.Title = "Evaluation Failed";
                viewModel.Message = "Evaluation service is not ready or unreachable.\nPlease check if the server is running.";
                viewModel.PrimaryButtonText = "OK";
                viewModel.IsSecondaryButtonVisible = false;
            });
            return;
        }

        var dialogResult = await _dialogService.ShowDialogAsync<NewEvaluationDialogViewModel, NewEvaluationDialogResult>(vm =>
       {
           // The advanced method is offered only when an API type is configured.
           vm.IsAdvancedAllowed = !string.IsNullOrEmpty(_configApiType);
       });

        if (dialogResult == null || !dialogResult.Confirmed)
        {
            return;
        }

        // A missing model hub gives an empty base, so Path.Combine returns each selected model
        // name unchanged.
        string? lmsPath = _configService.AppConfig?.LocalModelHub;
        if (lmsPath == null)
        {
            lmsPath = string.Empty;
        }

        // The method is lower-cased, null API settings become empty strings and TestMode is off.
        AISuperBuildService.EvaluateProcessRequest request = new()
        {
            Method = dialogResult.EvaluationMethod.ToLower(),
            Llm = Path.Combine(lmsPath, dialogResult.SelectedLlm),
            Embedding = Path.Combine(lmsPath, dialogResult.SelectedEmbedding),
            Reranker = Path.Combine(lmsPath, dialogResult.SelectedReranker),

            Dataset = _configDatasetPath,

            OpenaiApiType = _configApiType?.ToLower() ?? "",
            OpenaiEndpoint = _configApiEndpoint ?? "",
            OpenaiApiKey = _configApiKey ?? "",
            OpenaiModel = _configApiModel ?? "",
            OpenaiApiVersion = _configApiVersion ?? "",

            TestMode = false
        };

        // Reference documents are attached only when an API type is set. Each RAG file with status
        // Normal and a non-blank folder contributes its folder joined with its name.
        if (!string.IsNullOrEmpty(request.OpenaiApiType))
        {
            var loadedFilePaths = _ragStateService.GetAllFiles()
                .Where(f => f.Status == RAGFileStatus.Normal && !string.IsNullOrWhiteSpace(f.Path))
                .Select(f => Path.Combine(f.Path, f.Name));

            request.Reference.Add(loadedFilePaths);
        }

        // finalId is filled by the completion callback below if it fires; when it stays empty, the
        // dialog's TaskId is used as the row Id.
        string userDescription = dialogResult.Description;
        string finalId = "";

        var progressResult = await _dialogService.ShowDialogAsync<EvaluationProgressViewModel, EvaluationProgressDialogResult>(vm =>
        {
            vm.Request = request;
            vm.LlmName = dialogResult.SelectedLlm;
            vm.EmbeddingName = dialogResult.SelectedEmbedding;
            vm.RerankerName = dialogResult.SelectedReranker;

            vm.OnEvaluationComplete = (id, json) =>
            {
                // Saves the raw result with the user's description, and the id returned by storage
                // becomes the row Id.
                finalId = _storageService.SaveEvaluationResult(id, json, userDescription);
            };
        });

        if (progressResult != null)
        {
            // Errors get a warning and a cancelled run adds nothing. Any other outcome adds a row,
            // and ViewDetails also navigates to it. A null result does nothing.
            if (progressResult.IsError)
            {
                await _dialogService.ShowDialogAsync<WarningDialogViewModel, bool>(vm =>
                {
                    vm.Title = "Evaluation Failed";
                    vm.Message = progressResult.ErrorMessage ?? "Unknown error occurred.";
                    vm.PrimaryButtonText = "OK";
                    vm.IsSecondaryButtonVisible = false;
                });
            }
            else if (progressResult.Action != ProgressDialogAction.Cancelled)
            {
                string targetId = !string.IsNullOrEmpty(finalId) ? finalId : progressResult.TaskId;

                // The method label compares the already lower-cased request method, so "briveria"
                // in any input case becomes "Simple", matching LoadHistoryData.
                var newItem = new EvaluationItem
                {
                    Id = targetId,
                    LlmModel = Path.GetFileName(dialogResult.SelectedLlm),
                    EmbeddingModel = Path.GetFileName(dialogResult.SelectedEmbedding),
                    RerankerModel = Path.GetFileName(dialogResult.SelectedReranker),
                    Description = dialogResult.Description,
                    EvaluationMethod = request.Method == "briveria" ? "Simple" : "Advanced",
                    Status = "Completed",
                    Score = progressResult.Score,
                    OnSelectionChanged = UpdateSelectionStatus
                };

                // The new report is put in front of the list without reloading from storage.
                _allSourceItems.Insert(0, newItem);
                // The refresh keeps the current page, so the new row is visible only from page 1.
                UpdateDisplayList();

                if (progressResult.Action == ProgressDialogAction.ViewDetails)
                {
                    Navigate?.Invoke(typeof(EvaluationDetailsViewModel), targetId);
                }
            }
        }
    }

    private async Task EditDescriptionAsync(EvaluationItem? item)
    {
        if (item == null)
        {
            return;
        }

        string? result = await _dialogService.ShowDialogAsync<EditorDialogViewModel, string>(vm =>
        {
            vm.Title = "Edit Description";
            vm.Message = "Please enter the new description:";
            vm.InputText = item.Description;
            vm.ConfirmButtonText = "Submit";
        });

        // Null or empty input leaves the description as it was. Storage is updated first so the
        // row only changes when the save succeeded; a failure shows the error text instead.
        if (!string.IsNullOrEmpty(result))
        {
            try
            {
                _storageService.UpdateDescription(item.Id, result);
                item.Description = result;
            }
            catch (Exception ex)
            {
                await _dialogService.ShowDialogAsync<MessageDialogViewModel, bool?>(m =>
                {
                    m.Title = "Error";
                    m.Message = "Saving the description failed: " + ex.Message;
                });
            }
        }
    }

    private async Task DeleteItemAsync(EvaluationItem? item)
    {
        if (item == null)
        {
            return;
        }

        bool confirm = await _dialogService.ShowDialogAsync<WarningDialogViewModel, bool>(viewModel =>
        {
            viewModel.Title = "Delete the Report";
            viewModel.Message = $"This will delete the report \"'{item.Id}'\".";
            viewModel.PrimaryButtonText = "Delete";
            viewModel.IsSecondaryButtonVisible = true;
        });

        // Anything but a true result leaves the report in place.
        if (!confirm)
        {
            return;
        }

        // The report is removed from storage before the in-memory lists, so the row disappears
        // only after the storage call returns.
        _storageService.DeleteEvaluation(item.Id);

        DisplayList.Remove(item);
        _allSourceItems.Remove(item);

        TotalItems = _allSourceItems.Count;
        // If the removal emptied a later page, stepping back a page lets the CurrentPage setter
        // refresh. Otherwise the refresh pulls the next row up from the following page. Example:
        // with 11 items at size 10, deleting the single row on page 2 moves to page 1.
        if (DisplayList.Count == 0 && CurrentPage > 1)
        {
            CurrentPage--;
        }
        else
        {
            UpdateDisplayList();
        }
    }

    private async Task ExportSelectedEvaluationsAsync()
    {
        // Only selected rows on the current page are exported, since DisplayList holds just that
        // page.
        var selectedItems = DisplayList.Where(x => x.IsSelected).ToList();
        if (!selectedItems.Any())
        {
            return;
        }

        // A cancelled save dialog ends the export before any workbook work starts.
        string? savePath = _fileDialogService.GetSaveFilePath("Export Evaluation Report", "evaluate_report", "Excel Files|*.xlsx");
        if (string.IsNullOrEmpty(savePath))
        {
            return;
        }

        _exportCts = new CancellationTokenSource();
        var token = _exportCts.Token;

        // This placeholder is replaced by the dialog's own instance in the initializer, so the
        // error branch below closes the dialog that is actually shown.
        ExportProgressViewModel progressVm = new()
        {
            OnCancelRequested = () => _exportCts?.Cancel()
        };

        await _dialogService.ShowDialogAsync<ExportProgressViewModel, ExportProgressResult>(vm =>
        {
            vm.StatusTitle = "Exporting...";
            vm.StatusMessage = "Preparing data...";
            vm.IsCancelable = true;
            vm.OnCancelRequested = () => _exportCts?.Cancel();
            progressVm = vm;

            // The work starts inside the initializer, so it runs on a pool thread while the
            // progress dialog is open; UI updates go through the dispatcher.
            _ = Task.Run(async () =>
            {
                try
                {
                    using var workbook = new ClosedXML.Excel.XLWorkbook();

                    foreach (var item in selectedItems)
                    {
                        // Checked per report, so a cancel takes effect between sheets.
                        token.ThrowIfCancellationRequested();

                        // Records that storage no longer returns are skipped without a sheet.
                        var data = _storageService.GetEvaluationById(item.Id);
                        if (data != null)
                        {
                            string sheetName = data.Id;
                            // Excel limits sheet names to 31 characters, so longer Ids are cut; a
                            // 40-character Id keeps its first 31.
                            if (sheetName.Length > 31)
                            {
                                sheetName = sheetName.Substring(0, 31);
                            }

                            var worksheet = workbook.Worksheets.Add(sheetName);
                            FillWorksheet(worksheet, data);
                        }
                    }

                    // The pauses are cancellable. A cancel during either throws
                    // TaskCanceledException, which is an OperationCanceledException and lands in
                    // the cancel branch.
                    await Task.Delay(1000, token);
                    token.ThrowIfCancellationRequested();

                    System.Windows.Application.Current.Dispatcher.Invoke(() => vm.SwitchToSavingState());

                    await Task.Delay(800, token);

                    // The file is written only after all sheets are filled, so a cancel that
                    // arrives before the second pause ends writes nothing.
                    workbook.SaveAs(savePath);

                    System.Windows.Application.Current.Dispatcher.Invoke(() => vm.SwitchToCompleteState(savePath));
                }
                catch (OperationCanceledException)
                {
                    // Cancellation shows a message dialog on the UI thread; awaiting the Task
                    // returned through Dispatcher.Invoke waits for that dialog.
                    await System.Windows.Application.Current.Dispatcher.Invoke(() => _dialogService.ShowDialogAsync<MessageDialogViewModel, bool?>(m =>
                    {
                        m.Title = "Export Cancelled";
                        m.Message = "The export operation was cancelled.";
                    }));
                }
                catch (Exception ex)
                {
                    // Other failures first close the progress dialog with a cancelled result, then
                    // show the error text.
                    System.Windows.Application.Current.Dispatcher.Invoke(() => progressVm?.CloseDialog(new ExportProgressResult { IsCancelled = true }));

                    await System.Windows.Application.Current.Dispatcher.Invoke(() => _dialogService.ShowDialogAsync<WarningDialogViewModel, bool>(o =>
                    {
                        o.Title = "Error";
                        o.Message = "Export failed: " + ex.Message;
                        o.PrimaryButtonText = "OK";
                    }));
                }
                finally
                {
                    // This runs whether the export succeeds, is cancelled or fails.
                    _exportCts?.Dispose();
                    // Cleared so that a later cancel request from the dialog does nothing through
                    // the null check.
                    _exportCts = null;
                }
            }, token);
        });
    }

    /// <summary>
    /// Writes one report to a sheet in a fixed layout. Tracing row: ID to Method fill rows 3-6,
    /// "Models Info" is row 8 with models in 9-11, and "Results" is row 13 with scores in 14-16.
    /// The recommendation is row 17, "Detail" is row 19, the table header is row 20, and questions
    /// start at row 21.
    /// </summary>
    private void FillWorksheet(ClosedXML.Excel.IXLWorksheet worksheet, EvaluationJsonData data)
    {
        var headerBgGray = ClosedXML.Excel.XLColor.FromHtml("#F2F2F2");
        var sectionBgGray = ClosedXML.Excel.XLColor.FromHtml("#D9D9D9");
        var tableHeaderGray = ClosedXML.Excel.XLColor.FromHtml("#A6A6A6");

        worksheet.Cell("A1").Value = "Evaluation Report";
        worksheet.Cell("A1").Style.Font.Bold = true;
        worksheet.Cell("A1").Style.Font.FontSize = 14;

        int row = 3;
        worksheet.Cell(row, 1).Value = "ID";
        // Ids that parse as long, such as "12345", are stored as numbers and others stay text; the
        // left alignment keeps both kinds looking alike.
        if (long.TryParse(data.Id.ToString(), out long idValue))
        {
            worksheet.Cell(row, 2).Value = idValue;
        }
        else
        {
            worksheet.Cell(row, 2).Value = data.Id;
        }
        worksheet.Cell(row, 2).Style.Alignment.Horizontal = ClosedXML.Excel.XLAlignmentHorizontalValues.Left;
        row++;

        worksheet.Cell(row, 1).Value = "Date";
        worksheet.Cell(row, 2).Value = data.Date;
        row++;

        worksheet.Cell(row, 1).Value = "Description";
        worksheet.Cell(row, 2).Value = data.Description;
        row++;

        worksheet.Cell(row, 1).Value = "Method";
        worksheet.Cell(row, 2).Value = string.Equals(data.Method, "briveria", StringComparison.OrdinalIgnoreCase) ? "Simple" : "Advanced";
        row++;
        row++;

        worksheet.Range(row, 1, row, 5).Style.Fill.BackgroundColor = sectionBgGray;
        worksheet.Cell(row, 1).Style.Font.Bold = true;
        worksheet.Cell(row, 1).Value = "Models Info";
        row++;

        worksheet.Cell(row, 1).Value = "LLM";
        worksheet.Cell(row, 2).Value = Path.GetFileName(data.LlmPath);
        row++;
        worksheet.Cell(row, 1).Value = "Embedding";
        worksheet.Cell(row, 2).Value = Path.GetFileName(data.EmbeddingPath);
        row++;
        worksheet.Cell(row, 1).Value = "Reranker";
        worksheet.Cell(row, 2).Value = Path.GetFileName(data.RerankerPath);
        row++;
        row++;

        worksheet.Range(row, 1, row, 5).Style.Fill.BackgroundColor = sectionBgGray;
        worksheet.Cell(row, 1).Style.Font.Bold = true;
        worksheet.Cell(row, 1).Value = "Results";
        worksheet.Cell(row, 1).Style.Font.Bold = true;
        row++;

        worksheet.Cell(row, 1).Value = "Evaluation Score";
        worksheet.Cell(row, 2).Value = data.Score;
        row++;

        worksheet.Range(row, 1, row, 2).Style.Fill.BackgroundColor = headerBgGray;
        worksheet.Cell(row, 1).Style.Font.Bold = true;
        worksheet.Cell(row, 1).Value = "  LLM Score";
        worksheet.Cell(row, 2).Value = data.LlmScore;
        row++;

        worksheet.Range(row, 1, row, 2).Style.Fill.BackgroundColor = headerBgGray;
        worksheet.Cell(row, 1).Style.Font.Bold = true;
        worksheet.Cell(row, 1).Value = "  RAG Score";

        // Simple ("briveria") runs have no RAG score, so a dash is written in its place.
        worksheet.Cell(row, 2).Value = string.Equals(data.Method, "briveria", StringComparison.OrdinalIgnoreCase) ? "--" : data.RagScore;
        row++;

        // row is 17 here, so this left-aligns the three score values in rows 14-16.
        worksheet.Range(row - 3, 2, row - 1, 2).Style.Alignment.Horizontal = ClosedXML.Excel.XLAlignmentHorizontalValues.Left;

        // Runs with method briveria show "--", and other runs look up comment text by the stored
        // index.
        string recommendationText = string.Equals(data.Method, "briveria", StringComparison.OrdinalIgnoreCase) ? "--" : EvaluationHelper.GetCommentTextByIndex(data.CommentIndex);

        worksheet.Cell(row, 1).Value = "Recommendation";
        worksheet.Cell(row, 1).Style.Alignment.Vertical = ClosedXML.Excel.XLAlignmentVerticalValues.Center;
        var cellRecommendation = worksheet.Cell(row, 2);
        // A method other than briveria whose index yields no comment text shows a grey "N/A".
        if (string.IsNullOrEmpty(recommendationText))
        {
            cellRecommendation.Value = "N/A";
            cellRecommendation.Style.Font.FontColor = ClosedXML.Excel.XLColor.Gray;
        }
        else
        {
            cellRecommendation.Value = recommendationText;
        }
        cellRecommendation.Style.Alignment.WrapText = true;
        row++;

        row++;

        worksheet.Range(row, 1, row, 5).Style.Fill.BackgroundColor = sectionBgGray;
        worksheet.Cell(row, 1).Style.Font.Bold = true;
        worksheet.Cell(row, 1).Value = "Detail";
        row++;

        // Detail table header: five bold, white-on-gray, centred cells with a thin bottom border.
        string[] headers = { "No.", "Question", "Standard Answer", "Reference File", "Model Response" };
        for (int i = 0; i < headers.Length; i++)
        {
            var cell = worksheet.Cell(row, i + 1);
            cell.Value = headers[i];
            cell.Style.Font.Bold = true;
            cell.Style.Font.FontColor = ClosedXML.Excel.XLColor.White;
            cell.Style.Fill.BackgroundColor = tableHeaderGray;
            cell.Style.Border.BottomBorder = ClosedXML.Excel.XLBorderStyleValues.Thin;

            cell.Style.Alignment.Horizontal = ClosedXML.Excel.XLAlignmentHorizontalValues.Center;
        }
        row++;

        // Numbering starts at 1 on each sheet.
        int questionIndex = 1;
        foreach (var qa in data.QaList)
        {
            worksheet.Cell(row, 1).Value = questionIndex++;
            worksheet.Cell(row, 2).Value = qa.Query;
            worksheet.Cell(row, 3).Value = qa.Answer;
            worksheet.Cell(row, 4).Value = !string.IsNullOrEmpty(qa.Reference) ? Path.GetFileName(qa.Reference) : "";

            // For "simple" and "briveria" runs, scores -1, 0 and 100 become symbols in a symbol
            // font; any other value is written as a number in Calibri.
            if (string.Equals(data.Method, "simple", StringComparison.OrdinalIgnoreCase) || string.Equals(data.Method, "briveria", StringComparison.OrdinalIgnoreCase))
            {
                var cellResult = worksheet.Cell(row, 5);
                cellResult.Style.Font.FontName = "Segoe UI Symbol";
                switch (qa.QaScore)
                {
                    case -1: cellResult.Value = "✕"; break;
                    case 0: cellResult.Value = "△"; break;
                    case 100: cellResult.Value = "○"; break;
                    default:
                        cellResult.Value = qa.QaScore;
                        cellResult.Style.Font.FontName = "Calibri";
                        break;
                }
            }
            else
            {
                var cellResult = worksheet.Cell(row, 5);

                // Other methods show the score as a percentage: 85 is stored as 0.85 with format
                // "0%" and displays as 85%. Text that does not parse is written with a "%" suffix
                // instead.
                if (double.TryParse(qa.QaScore.ToString(), out double scoreVal))
                {
                    cellResult.Value = scoreVal / 100.0;
                    cellResult.Style.NumberFormat.Format = "0%";
                }
                else
                {
                    cellResult.Value = qa.QaScore.ToString() + "%";
                }
            }

            worksheet.Cell(row, 1).Style.Alignment.Horizontal = ClosedXML.Excel.XLAlignmentHorizontalValues.Left;

            worksheet.Cell(row, 2).Style.Alignment.WrapText = true;
            worksheet.Cell(row, 3).Style.Alignment.WrapText = true;
            worksheet.Cell(row, 4).Style.Alignment.WrapText = true;

            worksheet.Cell(row, 5).Style.Alignment.Horizontal = ClosedXML.Excel.XLAlignmentHorizontalValues.Left;

            worksheet.Row(row).Style.Alignment.Vertical = ClosedXML.Excel.XLAlignmentVerticalValues.Top;

            row++;
        }

        worksheet.Column(1).Width = 10;
        worksheet.Column(2).Width = 50;
        worksheet.Column(3).Width = 50;
        worksheet.Column(4).Width = 40;
        worksheet.Column(5).Width = 20;

        // Column 1 is set to 10 above and then raised here, so its final width is 20.
        if (worksheet.Column(1).Width < 20)
        {
            worksheet.Column(1).Width = 20;
        }
    }
}
