/*
 * Backs a paged, sortable grid of AI assistants with tri-state select-all, availability toggles, a
 * delete confirmation overlay, and JSON import and export. UpdateDisplayList is the hub: it pulls
 * every assistant from the assistant service, applies the stored sort, clamps the page, fills
 * DisplayAssistantList with one page and hooks each item's change events. Selection changes feed
 * IsAllSelected and the export command's enabled state. Availability changes and deletes are saved
 * through the service, then the model manager reloads its configurations. Import and export work
 * directly on the assistants config file, a JSON object keyed by assistant name.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using AISuperBuild.Commands;
using AISuperBuild.DTOs;
using AISuperBuild.Helpers;
using AISuperBuild.Models;
using AISuperBuild.Services.Assistants;
using AISuperBuild.Services.Dialog;
using AISuperBuild.Services.ModelService;
using AISuperBuild.Services.Configuration;
using AISuperBuild.ViewModels.Dialogs;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace AISuperBuild.ViewModels.Configuration
{
    /// <summary>
    /// Implements the navigation interfaces so that OnNavigatedTo reinitializes the service and
    /// rebuilds the page each time this view is shown.
    /// </summary>
    public class AIAssistantListViewModel : BaseViewModel, INavigationAware, INavigationEvents
    {
        private readonly IAIAssistantService _assistantService;
        private readonly IExportDialogService _exportDialogService;
        private readonly IModelService _modelService;
        /// <summary>
        /// Only takes effect while _sortColumn is non-empty.
        /// </summary>
        private ListSortDirection _sortDirection = ListSortDirection.Ascending;
        private readonly IDialogService _dialogService;
        private readonly IConfigService _configService;
        private readonly AIModelManagerViewModel _aiModelManager;

        /// <summary>
        /// Empty means no sort, so the service's own order is shown.
        /// </summary>
        private string _sortColumn = string.Empty;

        /// <summary>
        /// Tri-state: true when every displayed item is selected, null for a partial selection,
        /// false for none. Several paths write the field directly, bypassing the setter's loop.
        /// </summary>
        private bool? _isAllSelected = false;
        private int _totalItems;
        private int _currentPage = 1;
        /// <summary>
        /// Starts at 20, which is one of PageSizeOptions.
        /// </summary>
        private int _pageSize = 20;
        private bool _isDeleteCheckVisible;
        private DeleteCheckViewModel _deleteCheckVM;

        private bool _isKeepOneAvailableVisible;
        private bool _keepOneAvailableVM;

        public List<int> PageSizeOptions { get; } = new List<int> { 10, 20, 50, 100 };
        
        public ICommand NavigateToModelListCommand { get; }
        public ICommand NavigateToParametersConfigCommand { get; }
        /// <summary>
        /// Called with the target view model type and an optional parameter. Being required, it
        /// must be set in the object initializer. Every call still uses ?. on it.
        /// </summary>
        public required Action<Type, object?> Navigate { get; set; }

        public ObservableCollection<AIAssistantItem> Assistants { get; } = [];
        /// <summary>
        /// Holds only the current page. It is rebuilt from scratch by UpdateDisplayList.
        /// </summary>
        public ObservableCollection<AIAssistantItem> DisplayAssistantList { get; } = [];

        public bool? IsAllSelected
        {
            get => _isAllSelected;
            set
            {
                // SetProperty returns true only on a real change. A null value (mixed state) is
                // recorded but never pushed to the items.
                if (SetProperty(ref _isAllSelected, value) && value.HasValue)
                {
                    // Affects only the current page; items on other pages keep their selection.
                    foreach (var item in DisplayAssistantList)
                    {
                        item.IsSelected = value.Value;
                    }
                    // Re-derives the flag from the items, so an empty page turns a true back into
                    // false.
                    UpdateSelectionStatus();
                    (ExportCommand as RelayCommand)?.RaiseCanExecuteChanged();
                }
            }
        }

        public int TotalItems
        {
            get => _totalItems;
            private set
            {
                // TotalPages and PaginationText are computed from TotalItems, so the view must be
                // told to re-read them.
                if (SetProperty(ref _totalItems, value))
                {
                    OnPropertyChanged(nameof(TotalPages));
                    OnPropertyChanged(nameof(PaginationText));
                }
            }
        }

        public int CurrentPage
        {
            get => _currentPage;
            set
            {
                // The paging commands' CanExecute compares against CurrentPage. PaginationText is
                // raised later by UpdateDisplayList.
                if (SetProperty(ref _currentPage, value))
                {
                    (PreviousPageCommand as RelayCommand)?.RaiseCanExecuteChanged();
                    (NextPageCommand as RelayCommand)?.RaiseCanExecuteChanged();
                }
            }
        }

        public int PageSize
        {
            get => _pageSize;
            set
            {
                if (SetProperty(ref _pageSize, value))
                {
                    // Returning to page 1 keeps the skip offset inside the list. For example, page
                    // 5 at size 10 would jump to item 401 after switching to size 100.
                    CurrentPage = 1;
                    UpdateDisplayList();
                }
            }
        }

        public bool IsDeleteCheckVisible
        {
            get => _isDeleteCheckVisible;
            set => SetProperty(ref _isDeleteCheckVisible, value);
        }

        public DeleteCheckViewModel DeleteCheckVM
        {
            get => _deleteCheckVM;
            set => SetProperty(ref _deleteCheckVM, value);
        }

        public bool IsKeepOneAvailableVisible
        {
            get => _isKeepOneAvailableVisible;
            set => SetProperty(ref _isKeepOneAvailableVisible, value);
        }

        public bool KeepOneAvailableVM
        {
            get => _keepOneAvailableVM;
            set => SetProperty(ref _keepOneAvailableVM, value);
        }

        /// <summary>
        /// Rounds up. For example, 45 items at size 20 gives 2.25, which becomes 3 pages; 0 items
        /// gives 0 pages.
        /// </summary>
        public int TotalPages => (int)Math.Ceiling((double)TotalItems / PageSize);
        /// <summary>
        /// For example, page 3 at size 20 with 45 items reads "41-45 of 45".
        /// </summary>
        public string PaginationText => TotalItems == 0 ? "0 of 0" : $"{(CurrentPage - 1) * PageSize + 1}-{Math.Min(CurrentPage * PageSize, TotalItems)} of {TotalItems}";

        public ICommand PreviousPageCommand { get; }
        public ICommand NextPageCommand { get; }
        public ICommand EditCommand { get; }
        public ICommand DeleteCommand { get; }
        public ICommand CreateNewCommand { get; }
        public ICommand ExportCommand { get; }
        public ICommand ImportCommand { get; }
        public ICommand CloseKeepOneAvailableViewCommand { get; }
    
        public ICommand SortCommand { get; }
        public ICommand HideColumnCommand { get; }

        public AIAssistantListViewModel(
            IAIAssistantService assistantService,
            IModelService modelService,
            IDialogService dialogService,
            IConfigService configService,
            AIModelManagerViewModel aiModelManager)
        {
            _assistantService = assistantService;
            _modelService = modelService;
            _dialogService = dialogService;
            _configService = configService;
            _aiModelManager = aiModelManager;
            // Created here rather than injected, unlike the other services.
            _exportDialogService = new ExportDialogService();


            // These CanExecute checks are re-evaluated only when RaiseCanExecuteChanged is called
            // after a page change or rebuild.
            PreviousPageCommand = new RelayCommand(_ => PreviousPage(), _ => CanGoToPreviousPage());
            NextPageCommand = new RelayCommand(_ => NextPage(), _ => CanGoToNextPage());
            // An `as` cast turns any parameter that is not an item into null, and the target
            // methods then return early.
            EditCommand = new RelayCommand(item => EditAssistant(item as AIAssistantItem));
            DeleteCommand = new RelayCommand(item => DeleteAssistant(item as AIAssistantItem));
            CreateNewCommand = new RelayCommand(item => CreateNewAssistant());
            ImportCommand = new RelayCommand(async _ => await ImportAssistantsAsync());
            // Export is enabled only while CanExportAssistants finds a selected item on the
            // current page.
            ExportCommand = new RelayCommand(async _ => await ExportAssistantsAsync(), CanExportAssistants);
            CloseKeepOneAvailableViewCommand = new RelayCommand(_ =>
            {
                IsKeepOneAvailableVisible = false;
            });

            SortCommand = new RelayCommand(ExecuteSort);
            HideColumnCommand = new RelayCommand(ExecuteHideColumn);

            // Two handlers: one refreshes the export command's state, the other attaches or
            // detaches per-item handlers as items come and go.
            Assistants.CollectionChanged += (s, e) => RecalculateCommandStates();
            Assistants.CollectionChanged += OnAssistantsCollectionChanged;

            NavigateToModelListCommand = new RelayCommand((_) =>
            {
                Navigate?.Invoke(typeof(ModelListViewModel), null);
            });
            NavigateToParametersConfigCommand = new RelayCommand(_ => Navigate?.Invoke(typeof(ParametersConfigViewModel), null));

            // Builds the first page from whatever the service holds now. OnNavigatedTo later
            // reinitializes the service and rebuilds.
            UpdateDisplayList();

        }

        private void ExecuteSort(object parameter)
        {
            // Expects an object[] of {column name, ListSortDirection}. Anything shorter is
            // ignored, and the second element is unboxed with a cast, so it must be a
            // ListSortDirection.
            if (parameter is object[] parameters &&
                parameters.Length >= 2)
            {
                var direction = (ListSortDirection)parameters[1];
                if (parameters[0] is string columnName)
                {
                    // The stored column and direction are reapplied on every later rebuild,
                    // including page changes.
                    _sortColumn = columnName;
                    _sortDirection = direction;
                    UpdateDisplayList();
                }
            }
        }

        private void ExecuteHideColumn(object parameter)
        {
            if (parameter is DataGridColumn column)
            {
                // Only the visual column changes; no view-model state records that it was hidden.
                column.Visibility = Visibility.Collapsed;
            }
        }

        private async Task ImportAssistantsAsync()
        {
            // A null or empty path means the user closed the dialog, so nothing happens.
            string? filePath = _exportDialogService.ShowOpenDialog("JSON files (*.json)|*.json|All files (*.*)|*.*");
            if (string.IsNullOrEmpty(filePath)) return;

            try
            {
                var jsonContent = await File.ReadAllTextAsync(filePath);
                var importJson = JObject.Parse(jsonContent);

                // The file must be one JSON object mapping names to objects. A non-object value
                // throws a JsonException, and so does a top-level array in JObject.Parse, so both
                // end in the invalid-format dialog.
                foreach (var prop in importJson.Properties())
                {
                    if (prop.Value.Type != JTokenType.Object)
                    {
                        throw new JsonException("Invalid format: The value for key '" + prop.Name + "' is not a valid assistant configuration.");
                    }
                }

                // Filter out assistants that reference unsupported models.
                var (validImportJson, skippedNames) = FilterUnsupportedAssistants(importJson);

                // EDGE CASE: File contained items, but they were ALL invalid.
                if (validImportJson.Count == 0 && skippedNames.Count > 0)
                {
                    // Show a specific message and exit.
                    await _dialogService.ShowDialogAsync<WarningDialogViewModel, bool>(vm =>
                    {
                        vm.Title = "Import Skipped";
                        vm.Message = "No valid assistants found in the file. All items use unsupported models.";
                        vm.PrimaryButtonText = "OK";
                        vm.IsSecondaryButtonVisible = false;
                    });
                    return;
                }

                // Edge Case: File was empty from the start.
                if (validImportJson.Count == 0) return;

                // Step 3: Check for missing models and get user consent.
                // Pass the skipped names so the dialog can warn the user about them.
                if (!await CheckAndDownloadImportModelsAsync(validImportJson, skippedNames))
                {
                    return; // User cancelled the import.
                }

                // Step 4: Merge the *valid* assistants into the existing configuration file.
                var targetPath = PathHelper.GetAssistantsConfigPath();
                // Assigned by one of the branches below before the merge.
                JObject existingJson;

                if (File.Exists(targetPath))
                {
                    var existingContent = await File.ReadAllTextAsync(targetPath);
                    // A blank or missing config file is treated as an empty object so the import
                    // can still be written. A corrupt one is no fault of the selected file, so it
                    // gets the general error message rather than the invalid-file one.
                    try
                    {
                        existingJson = string.IsNullOrWhiteSpace(existingContent) ? new JObject() : JObject.Parse(existingContent);
                    }
                    catch (JsonException ex)
                    {
                        throw new InvalidDataException("The existing assistant configuration is not valid JSON.", ex);
                    }
                }
                else
                {
                    existingJson = new JObject();
                }

                // Imported entries overwrite existing ones with the same name, and all other
                // existing entries stay. For example, importing {A, C} into {A, B} yields B kept,
                // and A and C from the file.
                foreach (var prop in validImportJson.Properties())
                {
                    existingJson[prop.Name] = prop.Value;
                }

                // Rewrites the whole config file as indented JSON.
                await File.WriteAllTextAsync(targetPath, existingJson.ToString(Formatting.Indented));

                // Refresh the list and the chat's model selector
                OnNavigatedTo(null);
                // This refresh is awaited, while the reload started by OnNavigatedTo(null) runs on
                // its own.
                await _aiModelManager.RefreshConfigurationsAsync();
            }
            catch (JsonException)
            {
                // Reached for parse errors and non-object values in the chosen file.
                await _dialogService.ShowDialogAsync<WarningDialogViewModel, bool>(vm =>
                {
                    vm.Title = "Invalid File Format";
                    vm.Message = "Import failed. The selected file is not a valid assistant configuration file.";
                    vm.PrimaryButtonText = "OK";
                    vm.IsSecondaryButtonVisible = false;
                });
            }
            catch (Exception)
            {
                // Covers file I/O errors, a corrupt existing config (wrapped as
                // InvalidDataException) and anything else thrown above.
                await _dialogService.ShowDialogAsync<WarningDialogViewModel, bool>(vm =>
                {
                    vm.Title = "Error";
                    vm.Message = "An unexpected error occurred during import.";
                    vm.PrimaryButtonText = "OK";
                    vm.IsSecondaryButtonVisible = false;
                });
            }
        }

        /// <summary>
        /// Splits the import into entries whose non-empty model selections all match a supported
        /// model's FullName, ignoring case, and the names that don't. A missing or empty selection
        /// never disqualifies an entry. For example, LlmSelection "X" with X unsupported skips the
        /// entry, even if its other selections are fine.
        /// </summary>
        private (JObject ValidAssistants, List<string> SkippedAssistants) FilterUnsupportedAssistants(JObject originalJson)
        {
            var validJson = new JObject();
            var skippedNames = new List<string>();

            // Get all currently supported model names from ModelService
            var supportedModels = _modelService.GetAllModels()
                .Select(m => m.ModelInfo.FullName)
                .Where(name => !string.IsNullOrEmpty(name))
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

            // Assumes every value is an object; ImportAssistantsAsync checks this before calling.
            foreach (var prop in originalJson.Properties())
            {
                var assistantToken = prop.Value;
                var assistantName = prop.Name;

                // Extract selections. Use null if property is missing
                var llmSel = assistantToken["LlmSelection"]?.ToString();
                var embSel = assistantToken["EmbeddingSelection"]?.ToString();
                var rerankSel = assistantToken["RerankerSelection"]?.ToString();

                bool isValid = true;

                // Logic: If a selection exists (is not null/empty) AND is not in supported list -> Invalid
                if (!string.IsNullOrEmpty(llmSel) && !supportedModels.Contains(llmSel)) isValid = false;
                // Once one selection fails, the later checks are skipped.
                if (isValid && !string.IsNullOrEmpty(embSel) && !supportedModels.Contains(embSel)) isValid = false;
                if (isValid && !string.IsNullOrEmpty(rerankSel) && !supportedModels.Contains(rerankSel)) isValid = false;

                if (isValid)
                {
                    // Deep-cloned so the returned object shares no tokens with the parsed file.
                    validJson.Add(prop.Name, assistantToken.DeepClone());
                }
                else
                {
                    skippedNames.Add(assistantName);
                }
            }

            return (validJson, skippedNames);
        }

        /// <summary>
        /// Checks the validity of the imported models and downloads them if needed.
        /// </summary>
        private async Task<bool> CheckAndDownloadImportModelsAsync(JObject importJson, List<string> skippedNames)
        {
            // Removes duplicates when several assistants use the same model. The default comparer
            // is case-sensitive, unlike the filter's set.
            var requiredModels = new HashSet<string>();

            // Extract all Model Names from the JSON
            foreach (var prop in importJson.Properties())
            {
                var assistant = prop.Value;

                var llmSelection = assistant["LlmSelection"]?.ToString();
                var embSelection = assistant["EmbeddingSelection"]?.ToString();
                var rerankSelection = assistant["RerankerSelection"]?.ToString();

                void AddModels(string? name)
                {
                    // Whitespace-only names are ignored here, while the filter only ignored null
                    // or empty ones.
                    if (!string.IsNullOrWhiteSpace(name))
                    {
                        requiredModels.Add(name);
                    }
                }

                AddModels(llmSelection);
                AddModels(embSelection);
                AddModels(rerankSelection);
            }

            // May be null when AppConfig is null; it is passed on unchanged to both the check and
            // the dialog.
            var modelsPath = _configService.AppConfig?.LocalModelHub;
            var check = _modelService.GetMissingModels(modelsPath, requiredModels.ToList());

            // Scenario 3: No models are missing AND no items were skipped.
            // We can skip the dialog and import immediately.
            if (!check.HasMissingModels && skippedNames.Count == 0)
            {
                // The only path that imports without showing a dialog.
                return true;
            }

            // Convert string list to AIModelInfo objects for the Dialog
            var missingModelInfos = check.MissingModels
                .Select(name => new AIModelInfo { FullName = name })
                .ToList();

            // Construct the Skip Warning Message
            string warningMsg = "";
            // Left empty when nothing was skipped; the dialog still receives the list.
            if (skippedNames.Count > 0)
            {
                warningMsg = $"Warning: {skippedNames.Count} assistant(s) will NOT be imported because their models are not supported:";
            }

            string headerMsg = check.HasMissingModels
                ? "Additional models are required for the imported assistants."
                : "Ready to import configuration.";

            // With nothing missing, the dialog only confirms the import and shows any skipped
            // names.
            string buttonText = check.HasMissingModels ? "Download & Import" : "Import";

            var result = await _dialogService.ShowDialogAsync<OneTimeSetupDialogViewModel, bool?>(vm =>
            {
                vm.Initialize(
                    missingModelInfos,
                    modelsPath,
                    "Import Assistants Configuration",
                    headerMsg,
                    buttonText,
                    false,
                    warningMsg,
                    skippedNames // Pass the list
                );
            });

            // A null result, meaning the dialog closed without a choice, counts as cancel and
            // stops the import.
            return result ?? false;
        }

        /// <summary>
        /// Handles the CollectionChanged event for the Assistants list.
        /// Manages subscriptions to individual assistant PropertyChanged events.
        /// </summary>
        private void OnAssistantsCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
        {
            // Subscribe to new items
            if (e.NewItems != null)
            {
                // Every added item gets the item-level handler; removals below detach it, keeping
                // one subscription per item.
                foreach (AIAssistantItem item in e.NewItems)
                {
                    item.PropertyChanged += OnAssistantItemPropertyChanged;
                }
            }

            // Unsubscribe from old items
            if (e.OldItems != null)
            {
                foreach (AIAssistantItem item in e.OldItems)
                {
                    item.PropertyChanged -= OnAssistantItemPropertyChanged;
                }
            }
        }

        /// <summary>
        /// Handles PropertyChanged events for individual assistant items in the Assistants collection.
        /// Used to trigger recalculation of IsAllSelected and ExportCommand.CanExecute.
        /// </summary>
        private void OnAssistantItemPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // Same reactions as OnAssistantPropertyChanged for selection. For availability, this
            // handler only saves, without the keep-one check.
            if (e.PropertyName == nameof(AIAssistantItem.IsSelected))
            {
                (ExportCommand as RelayCommand)?.RaiseCanExecuteChanged();
                UpdateIsAllSelectedState();
            }
            else if (e.PropertyName == nameof(AIAssistantItem.IsAvailable))
            {
                if (sender is AIAssistantItem changedAssistant)
                {
                    // Update availability
                    _assistantService.UpdateAssistantAvailability(changedAssistant.Name, changedAssistant.IsAvailable);
                }
            }
        }

        /// <summary>
        /// Updates the IsAllSelected property based on the current state of the DisplayAssistantList.
        /// </summary>
        private void UpdateIsAllSelectedState()
        {
            bool? newSelectionState;
            // All() is true on an empty page, so an empty page yields true here, whereas
            // UpdateSelectionStatus yields false.
            if (DisplayAssistantList.All(item => item.IsSelected))
            {
                newSelectionState = true; // All items are selected
            }
            else if (DisplayAssistantList.Any(item => item.IsSelected))
            {
                newSelectionState = null; // Some items are selected (indeterminate)
            }
            else
            {
                newSelectionState = false; // No items are selected
            }

            if (_isAllSelected != newSelectionState)
            {
                _isAllSelected = newSelectionState; // Set private field directly to avoid re-triggering IsAllSelected setter logic
                OnPropertyChanged(nameof(IsAllSelected));
            }
        }

        private bool CanExportAssistants(object? parameter)
        {
            // Can export if at least one assistant is selected in the currently displayed page
            var model = DisplayAssistantList.Any(item => item.IsSelected);
            // Selections on other pages are not counted.
            return model;
        }

        /// <summary>
        /// Runs on every change to Assistants, whatever the change type.
        /// </summary>
        private void RecalculateCommandStates()
        {
            // ExportCommand depends on IsSelected, which is handled by OnAssistantItemPropertyChanged
            (ExportCommand as RelayCommand)?.RaiseCanExecuteChanged();
        }

        private async Task ExportAssistantsAsync()
        {
            // Only the current page's selected items are exported.
            var selectedItems = DisplayAssistantList.Where(item => item.IsSelected).ToList();
            if (!selectedItems.Any()) return;

            try
            {
                // 1. Load the CURRENT state from disk to ensure we have the FULL configuration, not just the filtered view.
                var sourcePath = PathHelper.GetAssistantsConfigPath();
                // A missing config file ends the export silently, with no dialog.
                if (!File.Exists(sourcePath)) return;

                var fullContent = await File.ReadAllTextAsync(sourcePath);
                // Read from disk so the export carries every stored field, not just the grid's
                // columns. A parse failure lands in the catch below.
                JObject fullJson = JObject.Parse(fullContent);
                JObject exportJson = new JObject();

                // 2. Iterate through the selected items from UI and pull data from the full source JSON
                foreach (var item in selectedItems)
                {
                    // Looks up by display name. A selected item with no matching key is silently
                    // left out.
                    JToken? assistantData = fullJson[item.Name];

                    if (assistantData != null)
                    {
                        // Add to our export object using the assistant name as the Key
                        exportJson.Add(item.Name, assistantData.DeepClone());
                    }
                }

                // 3. Prepare file name
                string defaultFileName = $"config_{DateTime.Now:yyyyMMdd_HHmmss}.json";

                // 4. Show Save Dialog
                string? filePath = _exportDialogService.ShowSaveDialog(defaultFileName, "JSON files (*.json)|*.json|All files (*.*)|*.*");

                // Cancelling the save dialog writes nothing and shows no message.
                if (!string.IsNullOrEmpty(filePath))
                {
                    string jsonContent = exportJson.ToString(Formatting.Indented);
                    await File.WriteAllTextAsync(filePath, jsonContent);
                }
            }
            catch (Exception)
            {
                await _dialogService.ShowDialogAsync<WarningDialogViewModel, bool>(vm =>
                {
                    vm.Title = "Error";
                    vm.Message = "Export failed. The assistant configuration could not be read or the file could not be written.";
                    vm.PrimaryButtonText = "OK";
                    vm.IsSecondaryButtonVisible = false;
                });
            }
        }

        private void UpdateDisplayList()
        {
            // 1. Unsubscribe to prevent memory leaks
            foreach (var oldItem in DisplayAssistantList)
            {
                // Without this, an item shown again after a rebuild would be subscribed twice if
                // the service hands back the same instance.
                oldItem.PropertyChanged -= OnAssistantPropertyChanged;
            }
            DisplayAssistantList.Clear();

            // 2. Data Source
            IEnumerable<AIAssistantItem> sourceAssistants = _assistantService.GetAllAssistant();

            // 3. Sorting Logic
            if (!string.IsNullOrEmpty(_sortColumn))
            {
                // Unknown column names fall back to sorting by Name. Keys are boxed as objects.
                // For IsAvailable, ascending puts false before true.
                Func<AIAssistantItem, object> keySelector = _sortColumn switch
                {
                    nameof(AIAssistantItem.Name) => item => item.Name,
                    nameof(AIAssistantItem.LLM) => item => item.LLM,
                    nameof(AIAssistantItem.Embedding) => item => item.Embedding,
                    nameof(AIAssistantItem.Reranker) => item => item.Reranker,
                    nameof(AIAssistantItem.Date) => item => item.Date,
                    nameof(AIAssistantItem.IsAvailable) => item => item.IsAvailable,
                    _ => item => item.Name
                };

                if (_sortDirection == ListSortDirection.Ascending)
                    sourceAssistants = sourceAssistants.OrderBy(keySelector);
                else
                    sourceAssistants = sourceAssistants.OrderByDescending(keySelector);
            }

            // Materialized once so that the count and the page slice see the same sequence.
            var filteredAssistants = sourceAssistants.ToList();

            // Setting TotalItems raises TotalPages and PaginationText. The clamp below relies on
            // the new TotalPages.
            TotalItems = filteredAssistants.Count;
            // A shorter list (say the last page's only assistant was deleted) goes back to its last page.
            if (CurrentPage > TotalPages && TotalPages > 0) CurrentPage = TotalPages;

            // 4. Pagination
            var paginatedItems = filteredAssistants.Skip((CurrentPage - 1) * PageSize).Take(PageSize);

            // 5. Update Display List
            foreach (var item in paginatedItems)
            {
                // Both the callback and the handler are set per rebuild, so selection changes on a
                // displayed item reach IsAllSelected and the export command.
                item.OnSelectionChanged = UpdateSelectionStatus;
                item.PropertyChanged += OnAssistantPropertyChanged;
                DisplayAssistantList.Add(item);
            }

            // 6. Update Footer and Command States
            OnPropertyChanged(nameof(PaginationText));
            (PreviousPageCommand as RelayCommand)?.RaiseCanExecuteChanged();
            (NextPageCommand as RelayCommand)?.RaiseCanExecuteChanged();
            // Syncs the select-all box with the freshly loaded page.
            UpdateSelectionStatus();
        }

        private void UpdateSelectionStatus()
        {
            // A partial selection gives false here, not null. Writing the field through
            // SetProperty skips the setter's loop over items.
            bool selectAll = DisplayAssistantList.Any() && DisplayAssistantList.All(i => i.IsSelected);
            SetProperty(ref _isAllSelected, selectAll, nameof(IsAllSelected));
        }

        private void EditAssistant(AIAssistantItem? item)
        {
            if (item == null) return;
            Navigate?.Invoke(typeof(NewAssistantViewModel), item);
        }

        private void DeleteAssistant(AIAssistantItem? item)
        {
            if (item == null) return;
            // The callback hides the overlay first. Only on confirmation is the assistant removed,
            // and the list is rebuilt at once without waiting for the removal task; the model
            // selector refresh waits for it instead.
            DeleteCheckVM = new DeleteCheckViewModel(item.Name, shouldDelete =>
            {
                IsDeleteCheckVisible = false;
                if (shouldDelete)
                {
                    RefreshModelSelectorAfter(_assistantService.RemoveAssistant(item.Name));
                    UpdateDisplayList();
                }
            });
            // Nothing is deleted until the overlay's callback reports the user's choice.
            IsDeleteCheckVisible = true;
        }

        /// <summary>
        /// A string parameter names the assistant just saved, and the model manager is refreshed
        /// for it without waiting. The rebuild is continued with ContinueWith, which runs whether
        /// InitializeAsync succeeded or failed. It is marshalled through the Dispatcher because the
        /// continuation may run off the UI thread.
        /// </summary>
        public void OnNavigatedTo(object parameter)
        {
            // The New Assistant page comes back with the name it saved.
            if (parameter is string savedName) _ = _aiModelManager.RefreshConfigurationsAsync(savedName);
            // Start initialization immediately to process startup configs.
            _assistantService.InitializeAsync().ContinueWith(_ =>
            {
                // Ensure UI update happens on UI thread
                Application.Current.Dispatcher.Invoke(() => UpdateDisplayList());
            });
        }

        /// <summary>
        /// Attached to each displayed item by UpdateDisplayList and detached before each rebuild.
        /// </summary>
        private void OnAssistantPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(AIAssistantItem.IsSelected))
            {
                (ExportCommand as RelayCommand)?.RaiseCanExecuteChanged();
                UpdateIsAllSelectedState();
            }
            else if (e.PropertyName == nameof(AIAssistantItem.IsAvailable))
            {
                if (sender is AIAssistantItem changedAssistant)
                {
                    if (!changedAssistant.IsAvailable)
                    {
                        // Checks only the current page. When the change left no displayed
                        // assistant available, the item is switched back on and a notice is shown
                        // instead of saving the off state.
                        if (!DisplayAssistantList.Any(a => a.IsAvailable))
                        {
                            Application.Current.Dispatcher.Invoke(async () =>
                            {
                                changedAssistant.IsAvailable = true;
                                IsKeepOneAvailableVisible = true;
                            });
                            // Returning here skips saving the false value.
                            return;
                        }
                        // Update the single assistant's availability
                        RefreshModelSelectorAfter(_assistantService.UpdateAssistantAvailability(changedAssistant.Name, changedAssistant.IsAvailable));
                    }
                    else
                    {
                        // Turning an assistant on is always saved, with no extra check.
                        RefreshModelSelectorAfter(_assistantService.UpdateAssistantAvailability(changedAssistant.Name, changedAssistant.IsAvailable));
                    }
                }
            }
        }

        /// <summary>
        /// Once the change is saved, the chat's model selector reloads the assistants.
        /// </summary>
        private async void RefreshModelSelectorAfter(Task change)
        {
            // Waits for the service's save to finish so that the model selector reloads the saved
            // state. Callers start this and do not wait for it.
            await change;
            await _aiModelManager.RefreshConfigurationsAsync();
        }

        private void CreateNewAssistant()
        {
            // Passes a string where EditAssistant passes the item itself.
            Navigate?.Invoke(typeof(NewAssistantViewModel), "New Assistant");
        }

        private void PreviousPage()
        {
            // CanGoToPreviousPage keeps this from going below 1. The rebuild then loads the new
            // slice.
            CurrentPage--;
            UpdateDisplayList();
        }

        private bool CanGoToPreviousPage() => CurrentPage > 1;

        private void NextPage()
        {
            CurrentPage++;
            UpdateDisplayList();
        }

        /// <summary>
        /// False on an empty list, because TotalPages is 0.
        /// </summary>
        private bool CanGoToNextPage() => CurrentPage < TotalPages;
    }
}
