/*
 * Backs a paged, filtered list of models split into chat, embedding and ranker tabs, and starts
 * download, retry, cancel, delete, upload and conversion work from it. Each refresh pulls every
 * model from the model service, filters by availability, search text and type tags, and splits the
 * result into three per-type source lists. It then copies one page of the selected tab's list into
 * DisplayModelList. Service event handlers do their work through the application dispatcher, and
 * Dispose detaches them. Uploads and conversions pass a duplicate-name check, then get a
 * placeholder item from the model service and a job in the pipeline service.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using System.IO;
using AISuperBuild.Commands;
using AISuperBuild.Models;
using AISuperBuild.Services.Configuration;
using AISuperBuild.Services.Dialog;
using AISuperBuild.Services.Model;
using AISuperBuild.Services.ModelService;
using AISuperBuild.ViewModels;
using AISuperBuild.ViewModels.Dialogs;
using AISuperBuild.ViewModels.Configuration;
using AISuperBuild.Utils;

namespace AISuperBuild.ViewModels.Configuration
{
    public class ModelListViewModel : BaseViewModel, INavigationAware, IDisposable
    {
        private readonly IConfigService _configService;
        private readonly IModelService _modelService;
        private readonly IModelDownloadService _downloadService;
        private readonly IModelUploadService _uploadService;
        private readonly IModelConversionService _conversionService;
        private readonly IDialogService _dialogService;
        private readonly IModelPipelineService _pipelineService;
        private readonly HuggingFaceTagService _tagService;

        /// <summary>
        /// Set by whoever creates this view model; NavigateBackCommand calls it with the assistant
        /// list view model type and no parameter.
        /// </summary>
        public required Action<Type, object?> Navigate { get; set; }

        // --- SourceLists ---
        private List<ModelItem> _llmSourceList = new();
        /// <summary>
        /// These per-type lists hold the filtered results. UpdateAndRepopulateLists replaces them
        /// on each refresh, and UpdatePagedView only reads them, so changing tab, page or page size
        /// never re-runs the filters.
        /// </summary>
        private List<ModelItem> _embeddingSourceList = new();
        private List<ModelItem> _rerankerSourceList = new();

        // --- Displayed and filtered ModelItems ---
        public ObservableCollection<ModelItem> DisplayModelList { get; } = new();

        /// <summary>
        /// Filled once in InitializeTagFilters. Toggling any entry returns to page 1 and refilters
        /// the whole list.
        /// </summary>
        public ObservableCollection<TagFilterItem> AvailableTagFilters { get; } = new();

        private string _searchText = "";
        public string SearchText
        {
            get => _searchText;
            set
            {
                // SetProperty returns true only when the value really changes, so an unchanged
                // value does not refilter. The page goes back to 1 because the new result may have
                // fewer pages than the current page number.
                if (SetProperty(ref _searchText, value))
                {
                    CurrentPage = 1;
                    UpdateAndRepopulateLists();
                }
            }
        }

        private bool _showOnlyAvailable;
        public bool ShowOnlyAvailable
        {
            get => _showOnlyAvailable;
            set
            {
                if (SetProperty(ref _showOnlyAvailable, value))
                {
                    CurrentPage = 1;
                    UpdateAndRepopulateLists();
                }
            }
        }

        private int _selectedTabIndex;
        public int SelectedTabIndex
        {
            get => _selectedTabIndex;
            set
            {
                // Switching tabs only repages, because every source list was already filtered by
                // the last refresh.
                if (SetProperty(ref _selectedTabIndex, value))
                {
                    CurrentPage = 1;
                    UpdatePagedView();
                }
            }
        }

        private int _currentPage = 1;
        private int _pageSize = 20;
        private int _totalItems;

        public List<int> PageSizeOptions { get; } = new() { 10, 20, 50, 100 };

        public int TotalItems
        {
            get => _totalItems;
            // TotalPages and PaginationText are computed from TotalItems, so change notifications
            // are raised for both whenever the count changes.
            private set { if (SetProperty(ref _totalItems, value)) { OnPropertyChanged(nameof(TotalPages)); OnPropertyChanged(nameof(PaginationText)); } }
        }
        /// <summary>
        /// This setter does not refresh DisplayModelList. Any code that changes CurrentPage must
        /// call UpdatePagedView itself, as PreviousPage, NextPage and the filter setters do.
        /// </summary>
        public int CurrentPage { get => _currentPage; set => SetProperty(ref _currentPage, value); }
        public int PageSize
        {
            get => _pageSize;
            set { if (SetProperty(ref _pageSize, value)) { CurrentPage = 1; UpdatePagedView(); } }
        }
        /// <summary>
        /// For example, 45 items at 20 per page gives 45 / 20 = 2.25, which rounds up to 3 pages.
        /// An empty list gives 0 pages, so NextPage stays disabled.
        /// </summary>
        public int TotalPages => (int)Math.Ceiling((double)TotalItems / PageSize);
        /// <summary>
        /// For example, page 3 of 45 items at 20 per page gives (3 - 1) * 20 + 1 = 41 and
        /// Math.Min(60, 45) = 45, so the text reads "41-45 of 45".
        /// </summary>
        public string PaginationText => TotalItems > 0 ? $"{(CurrentPage - 1) * PageSize + 1}-{Math.Min(CurrentPage * PageSize, TotalItems)} of {TotalItems}" : "0 of 0";

        private int _llmCount;
        public int LlmCount { get => _llmCount; set => SetProperty(ref _llmCount, value); }

        private int _embeddingCount;
        public int EmbeddingCount { get => _embeddingCount; set => SetProperty(ref _embeddingCount, value); }

        private int _rerankerCount;
        public int RerankerCount { get => _rerankerCount; set => SetProperty(ref _rerankerCount, value); }

        // --- Commands ---
        public ICommand NavigateBackCommand { get; }
        public ICommand PreviousPageCommand { get; }
        public ICommand NextPageCommand { get; }
        public ICommand RetryCommand { get; }
        public ICommand CancelCommand { get; }
        public ICommand DownloadModelCommand { get; }
        public ICommand DeleteCommand { get; }
        public ICommand UploadModelCommand { get; }
        public ICommand ConvertModelCommand { get; }
        public ICommand SortCommand { get; }
        public ICommand HideColumnCommand { get; }

        public ModelListViewModel(IConfigService configService, IModelService modelService, IModelDownloadService modelDownloadService, IModelUploadService modelUploadService, IModelConversionService modelConversionService, IModelPipelineService pipelineService, IDialogService dialogService, HuggingFaceTagService tagService)
        {
            _configService = configService;
            _downloadService = modelDownloadService;
            _uploadService = modelUploadService;
            _modelService = modelService;
            _conversionService = modelConversionService;
            _pipelineService = pipelineService;
            _dialogService = dialogService;
            _tagService = tagService;
            // Dispose removes these six handlers, so the services stop calling back into this
            // instance after disposal.
            _modelService.ActiveModelsChanged += OnActiveModelsChanged;
            _modelService.PropertyChanged += OnModelServicePropertyChanged;
            _downloadService.DownloadProgressChanged += OnDownloadProgressChanged;
            _downloadService.DownloadStatusChanged += OnDownloadStatusChanged;
            _uploadService.UploadStatusChanged += OnUploadStatusChanged;
            _conversionService.ConversionStatusChanged += OnConversionStatusChanged;

            // The tag filters must exist before the first UpdateAndRepopulateLists call, because
            // that method reads them to decide whether to filter by tag.
            InitializeTagFilters();

            NavigateBackCommand = new RelayCommand(_ => Navigate?.Invoke(typeof(AIAssistantListViewModel), null));
            PreviousPageCommand = new RelayCommand(_ => PreviousPage(), _ => CanGoToPreviousPage());
            NextPageCommand = new RelayCommand(_ => NextPage(), _ => CanGoToNextPage());
            // Retry is for failed downloads only (the row menu's Retry is disabled otherwise).
            RetryCommand = new RelayCommand(item => Retry(item as ModelItem), item => (item as ModelItem)?.Status == ModelStatus.DownloadFailed);
            CancelCommand = new RelayCommand(item => Cancel(item as ModelItem));
            DownloadModelCommand = new RelayCommand(async item => await DownloadModel(item as ModelItem));
            DeleteCommand = new RelayCommand(async item => await DeleteModel(item as ModelItem));
            UploadModelCommand = new RelayCommand(async _ => await UploadModel());
            ConvertModelCommand = new RelayCommand(async _ => await ConvertModel());
            // Sorting and column hiding are handed to DataGridHelpers with the raw command
            // parameter. The hide command casts its parameter to a DataGridColumn, which is null
            // for any other type.
            SortCommand = new RelayCommand(parameter => Helpers.DataGridHelpers.SortByColumn(parameter));
            HideColumnCommand = new RelayCommand(parameter => Helpers.DataGridHelpers.HideColumn(parameter as System.Windows.Controls.DataGridColumn));

            // Fills the lists at construction, so the first page is ready before any filter or tab
            // changes.
            UpdateAndRepopulateLists();
        }

        private void InitializeTagFilters()
        {
            var tagNames = new[] { "Text-to-Text", "Image-Text-to-Text", "Embedding" };

            foreach (var name in tagNames)
            {
                // Every filter starts checked. That is the "all checked" case, which turns tag
                // filtering off until the user unchecks one.
                var filterItem = new TagFilterItem { Name = name, TagValue = name, IsChecked = true };
                filterItem.IsCheckedChanged += (s, e) => { CurrentPage = 1; UpdateAndRepopulateLists(); };
                AvailableTagFilters.Add(filterItem);
            }
        }

        /// <summary>
        /// Which models are active changes IsDeletable, so the full refresh runs on the dispatcher
        /// to recompute it for every filtered item.
        /// </summary>
        private void OnActiveModelsChanged() => System.Windows.Application.Current.Dispatcher.Invoke(() => UpdateAndRepopulateLists());

        private void UpdateAndRepopulateLists()
        {
            // 1. Get all models
            var allModels = _modelService.GetAllModels();
            // The Where clauses below build a deferred query. Nothing is evaluated until ToList
            // materializes it after all filters are applied.
            IEnumerable<ModelItem> globallyFilteredModels = allModels;

            // 2. Apply search and availability filters
            if (ShowOnlyAvailable)
            {
                globallyFilteredModels = globallyFilteredModels.Where(m => m.Status == ModelStatus.Available);
            }
            if (!string.IsNullOrWhiteSpace(SearchText))
            {
                // The search is case-insensitive because both sides are lowered. It matches a
                // substring of either FullName or ShortName, and a null name counts as no match.
                var searchTextLower = SearchText.ToLower();
                globallyFilteredModels = globallyFilteredModels.Where(m =>
                    (m.ModelInfo.FullName?.ToLower().Contains(searchTextLower) ?? false) ||
                    (m.ModelInfo.ShortName?.ToLower().Contains(searchTextLower) ?? false));
            }

            // 3. Apply tag filters on remaining items
            var checkedTags = AvailableTagFilters.Where(f => f.IsChecked).Select(f => f.TagValue).ToList();
            // With every tag checked, tag filtering is skipped, so models whose TypeTags hold none
            // of the three names still appear. With none checked, nothing appears. With only
            // "Embedding" checked, only models whose TypeTags contain that exact string remain.
            if (checkedTags.Count < AvailableTagFilters.Count)
            {
                if (checkedTags.Any())
                {
                    // List.Contains compares strings exactly and case-sensitively, so a tag must
                    // match the TagValue text exactly.
                    globallyFilteredModels = globallyFilteredModels.Where(m => m.TypeTags.Any(tag => checkedTags.Contains(tag)));
                }
                else
                {
                    globallyFilteredModels = Enumerable.Empty<ModelItem>();
                }
            }

            var filteredItems = globallyFilteredModels.ToList();

            // Only items that passed the filters get their deletable state recomputed here.
            foreach (var item in filteredItems)
            {
                UpdateItemDeletableState(item);
            }

            // 4. Partition filtered results by model type
            _llmSourceList = filteredItems.Where(m => m.ModelInfo.ModelType == "chat_model").ToList();
            _embeddingSourceList = filteredItems.Where(m => m.ModelInfo.ModelType == "embedding_model").ToList();
            _rerankerSourceList = filteredItems.Where(m => m.ModelInfo.ModelType == "ranker_model").ToList();

            // 5. Update counts
            LlmCount = _llmSourceList.Count;
            EmbeddingCount = _embeddingSourceList.Count;
            RerankerCount = _rerankerSourceList.Count;

            // Repaging always follows, so DisplayModelList and the pagination text reflect the new
            // source lists.
            UpdatePagedView();
        }

        private void UpdatePagedView()
        {
            // 6. Select source list based on tab
            List<ModelItem> sourceListForPaging = SelectedTabIndex switch
            {
                0 => _llmSourceList,
                1 => _embeddingSourceList,
                2 => _rerankerSourceList,
                _ => new List<ModelItem>()
            };

            TotalItems = sourceListForPaging.Count;

            // Page 2 at 20 per page skips 20 items and takes up to 20 more. Past the end it yields
            // an empty page.
            IEnumerable<ModelItem> pagedItems = sourceListForPaging.Skip((CurrentPage - 1) * PageSize).Take(PageSize);

            // The same ObservableCollection instance is cleared and refilled rather than replaced,
            // so view bindings stay attached to it.
            DisplayModelList.Clear();
            foreach (var item in pagedItems)
            {
                DisplayModelList.Add(item);
            }

            // PaginationText is raised even when TotalItems did not change, because only
            // CurrentPage may have moved. The page commands then re-query CanExecute so the
            // buttons enable or disable for the new page.
            OnPropertyChanged(nameof(PaginationText));
            (PreviousPageCommand as RelayCommand)?.RaiseCanExecuteChanged();
            (NextPageCommand as RelayCommand)?.RaiseCanExecuteChanged();
        }

        private void Retry(ModelItem? item)
        {
            if (item == null) return;
            // The model service resets the item first, then a new download job is queued for it in
            // the pipeline.
            _modelService.RetryDownload(item);
            _pipelineService.CreateDownloadJob(item);
        }

        private void Cancel(ModelItem? item)
        {
            if (item == null) return;
            _modelService.CancelOperation(item);
        }

        private void PreviousPage()
        {
            // The check is repeated here because a command can be executed without its CanExecute
            // being consulted first.
            if (CanGoToPreviousPage())
            {
                CurrentPage--;
                UpdatePagedView();
            }
        }

        private bool CanGoToPreviousPage() => CurrentPage > 1;

        private void NextPage()
        {
            if (CanGoToNextPage())
            {
                CurrentPage++;
                UpdatePagedView();
            }
        }

        private bool CanGoToNextPage() => CurrentPage < TotalPages;

        private async Task DownloadModel(ModelItem? item)
        {
            // Only items in the Download status can start a download. Null items and items in any
            // other state are ignored.
            if (item == null || item.Status != ModelStatus.Download) return;

            // Check network connectivity
            if (!NetworkHelper.IsNetworkAvailable())
            {
                await _dialogService.ShowDialogAsync<WarningDialogViewModel, bool>(
                    vm =>
                    {
                        vm.Title = "Network Error";
                        vm.Message = "No internet connection detected. Please check your network settings.";
                        vm.PrimaryButtonText = "OK";
                        vm.IsSecondaryButtonVisible = false;
                    });
                return;
            }

            // Create download job in pipeline
            _pipelineService.CreateDownloadJob(item);
        }

        private async Task DeleteModel(ModelItem? item)
        {
            // Only items marked deletable can be removed: available and not active, per
            // UpdateItemDeletableState.
            if (item == null || !item.IsDeletable) return;

            var confirmed = await _dialogService.ShowDialogAsync<ConfirmDialogViewModel, bool>(viewModel =>
            {
                viewModel.Title = "Remove";
                viewModel.Message = $"“{item.ModelInfo.FullName}” will be removed from model list.";
                viewModel.ConfirmText = "Delete";
            });
            if (!confirmed) return;

            // Mark item as deleting while removal runs
            item.IsDeleting = true;
            try
            {
                await _modelService.RemoveModelAsync(item);
            }
            catch (Exception ex)
            {
                await _dialogService.ShowDialogAsync<MessageDialogViewModel, bool?>(vm =>
                {
                    vm.Title = "Delete Model Error";
                    vm.Message = $"Failed to remove model '{item.ModelInfo.FullName}':\n{ex.Message}";
                });
            }
            finally
            {
                item.IsDeleting = false;
            }
        }

        private async Task UploadModel()
        {
            var result = await _dialogService.ShowDialogAsync<
                UploadModelDialogViewModel, Models.Dialogs.UploadModelDialogResult>();

            // A missing result, a cancelled dialog, or an empty folder or model type ends the
            // upload with no job and no message.
            if (result != null && result.Confirmed && !string.IsNullOrEmpty(result.LocalFolder) && !string.IsNullOrEmpty(result.ModelType))
            {
                try
                {
                    // Use folder name as model name
                    var modelName = new DirectoryInfo(result.LocalFolder).Name;

                    // If an item with this name has a failed upload or conversion, the check
                    // cancels its operation and returns true, so the new upload replaces it.
                    if (!await CanPreProcessModelAsync(modelName, result.ModelType))
                    {
                        return;
                    }

                    // Create placeholder model item for immediate UI feedback
                    var uploadedModel = _modelService.CreatePlaceholderModel(modelName, result.ModelType, result.LocalFolder);

                    // Create upload job in pipeline
                    bool moveFolder = result.UploadMethod == "Move Folder";
                    _pipelineService.CreateUploadJob(uploadedModel, result.LocalFolder, result.ModelType, moveFolder);
                }
                catch (Exception ex)
                {
                    await _dialogService.ShowDialogAsync<MessageDialogViewModel, bool?>(vm =>
                    {
                        vm.Title = "Upload Model Error";
                        vm.Message = $"Failed to upload model:\n{ex.Message}";
                    });
                }
            }
        }

        private async Task ConvertModel()
        {
            var result = await _dialogService.ShowDialogAsync<
                ConvertModelDialogViewModel, ConvertModelDialogResult>();

            // A missing result, a cancelled dialog or an empty model type ends conversion with no
            // message.
            if (result == null || !result.Confirmed || string.IsNullOrEmpty(result.ModelType)) return;
            try
            {
                // Handle different source types
                string modelName = string.Empty;

                if (result.Source == ConversionSource.LocalPath && !string.IsNullOrEmpty(result.LocalPath))
                {
                    modelName = new DirectoryInfo(result.LocalPath).Name;
                }
                else if ((result.Source == ConversionSource.HuggingFace || result.Source == ConversionSource.ModelScope) && !string.IsNullOrEmpty(result.ModelId))
                {
                    // A repository id such as "org/name" becomes "name" by keeping the text after
                    // the last slash.
                    modelName = result.ModelId.Split('/').LastOrDefault() ?? result.ModelId;
                }

                // If no name could be derived, for example a LocalPath source with an empty path,
                // the duplicate check is skipped. Neither branch below matches either, so the
                // method ends without creating anything.
                if (!string.IsNullOrEmpty(modelName))
                {
                    if (!await CanPreProcessModelAsync(modelName, result.ModelType))
                    {
                        return;
                    }
                }

                // Gives "Local: " plus the path for local sources and a site address built from
                // the id for remote sources. The value is passed as the placeholder's third
                // argument.
                var downloadLink = ResolveDownloadLink(result);

                // Handle different conversion sources
                if (result.Source == ConversionSource.LocalPath && !string.IsNullOrEmpty(result.LocalPath))
                {
                    // Local path conversion - create placeholder model item
                    var convertedModel = _modelService.CreatePlaceholderModel(modelName, result.ModelType, downloadLink);

                    // Refresh lists to show the new converting item
                    UpdateAndRepopulateLists();

                    // Create local conversion job
                    _pipelineService.CreateLocalConversionJob(convertedModel, result.LocalPath, result.ModelType, result.Parameters);
                }
                else if ((result.Source == ConversionSource.HuggingFace || result.Source == ConversionSource.ModelScope) && !string.IsNullOrEmpty(result.ModelId))
                {
                    // HuggingFace/ModelScope conversion
                    // Check network connectivity
                    if (!NetworkHelper.IsNetworkAvailable())
                    {
                        await _dialogService.ShowDialogAsync<WarningDialogViewModel, bool>(vm =>
                        {
                            vm.Title = "Network Error";
                            vm.Message = "Internet connection is required to convert models from HuggingFace.";
                            vm.PrimaryButtonText = "OK";
                            vm.IsSecondaryButtonVisible = false;
                        });
                        return;
                    }

                    // Create placeholder model item
                    var convertedModel = _modelService.CreatePlaceholderModel(modelName, result.ModelType, downloadLink);
                    // The link is also written onto the placeholder's ModelInfo so the remote item
                    // carries its source address.
                    convertedModel.ModelInfo.DownloadLink = downloadLink;

                    // Refresh lists to show the new converting item
                    UpdateAndRepopulateLists();

                    // Create remote conversion job
                    _pipelineService.CreateHuggingFaceConversionJob(convertedModel, result.ModelId, result.ModelType, result.Token, result.Parameters);
                }

            }
            catch (Exception ex)
            {
                await _dialogService.ShowDialogAsync<MessageDialogViewModel, bool?>(vm =>
                {
                    vm.Title = "Convert Model Error";
                    vm.Message = $"Failed to start model conversion:\n{ex.Message}";
                });
            }
        }

        private void OnModelServicePropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // Only a change notification whose property name is "GetAllModels" triggers a refresh
            // on the dispatcher; all other property changes are ignored.
            if (e.PropertyName == nameof(IModelService.GetAllModels))
            {
                System.Windows.Application.Current.Dispatcher.Invoke(() => UpdateAndRepopulateLists());
            }
        }

        private void OnDownloadProgressChanged(ModelItem item, int progress)
        {
            // The update is applied to the model service's own instance, found by exact FullName
            // match, so it lands on the item the lists display. If no model has that name, the
            // progress is dropped; if several share it, only the first is updated.
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                // Prefer model entity from ModelService (single source of truth)
                var modelItem = _modelService.GetAllModels()
                    .FirstOrDefault(m => m.ModelInfo.FullName == item.ModelInfo.FullName);
                if (modelItem != null)
                {
                    modelItem.Progress = progress;
                }
            });
        }

        private void OnDownloadStatusChanged(ModelItem item, ModelStatus newStatus)
        {
            // The status is copied onto the first model service instance with the same FullName.
            // An unknown name leaves everything unchanged.
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                // Prefer model entity from ModelService (single source of truth)
                var modelItem = _modelService.GetAllModels()
                    .FirstOrDefault(m => m.ModelInfo.FullName == item.ModelInfo.FullName);
                if (modelItem != null)
                {
                    modelItem.Status = newStatus;
                    // A status change can make the model deletable or not; the item recomputes
                    // that itself, and here it is also checked against the models in use.
                    UpdateItemDeletableState(modelItem);
                }
            });
        }

        private void OnUploadStatusChanged(ModelItem item, ModelStatus newStatus)
        {
            // Same lookup as the download handlers; only Status is copied here, and IsDeletable is
            // not recomputed in this handler.
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                // Prefer model entity from ModelService (single source of truth)
                var modelItem = _modelService.GetAllModels()
                    .FirstOrDefault(m => m.ModelInfo.FullName == item.ModelInfo.FullName);
                if (modelItem != null)
                {
                    modelItem.Status = newStatus;
                }
            });
        }

        private void OnConversionStatusChanged(ModelItem item, ModelStatus newStatus, string? message)
        {
            // The message argument is not used. Only the new status is copied onto the model
            // service's instance matched by FullName.
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                // Prefer model entity from ModelService (single source of truth)
                var modelItem = _modelService.GetAllModels()
                    .FirstOrDefault(m => m.ModelInfo.FullName == item.ModelInfo.FullName);

                if (modelItem != null)
                {
                    modelItem.Status = newStatus;
                }
            });
        }

        private void UpdateItemDeletableState(ModelItem? item)
        {
            // An item without a FullName cannot be checked against the active models, so it is
            // marked not deletable.
            if (item == null || item.ModelInfo?.FullName == null)
            {
                if (item != null) item.IsDeletable = false;
                return;
            }
            bool isActive = _modelService.IsModelActive(item.ModelInfo.FullName);
            // A model is deletable only when it is Available and the model service does not report
            // it as active. Any in-progress or failed state blocks deletion.
            item.IsDeletable = item.Status == ModelStatus.Available && !isActive;
        }

        /// <summary>
        /// All models of the type, not the filtered source lists, so a model hidden by the search,
        /// availability or tag filters still counts.
        /// </summary>
        private List<ModelItem> GetSourceListByType(string modelType)
        {
            // The requested type is matched case-insensitively, but models are then filtered by
            // the exact lowercase ModelType string. An unknown type returns an empty list, so its
            // duplicate check always passes.
            if (string.Equals(modelType, "chat_model", StringComparison.OrdinalIgnoreCase))
            {
                return _modelService.GetAllModels().Where(m => m.ModelInfo.ModelType == "chat_model").ToList();
            }

            if (string.Equals(modelType, "embedding_model", StringComparison.OrdinalIgnoreCase))
            {
                return _modelService.GetAllModels().Where(m => m.ModelInfo.ModelType == "embedding_model").ToList();
            }

            if (string.Equals(modelType, "ranker_model", StringComparison.OrdinalIgnoreCase))
            {
                return _modelService.GetAllModels().Where(m => m.ModelInfo.ModelType == "ranker_model").ToList();
            }

            return new List<ModelItem>();
        }

        /// <summary>
        /// Returns true when no model of this type has the same name, compared case-insensitively
        /// so "Foo" and "foo" collide. An existing item with a failed upload or conversion is
        /// cancelled and true is returned. Any other existing item triggers a warning and false,
        /// which stops the caller.
        /// </summary>
        private async Task<bool> CanPreProcessModelAsync(string modelName, string modelType)
        {
            var sourceList = GetSourceListByType(modelType);
            var existingItem = sourceList.FirstOrDefault(m =>
                m.ModelInfo.FullName != null &&
                m.ModelInfo.FullName.Equals(modelName, StringComparison.OrdinalIgnoreCase));

            if (existingItem != null)
            {
                if (IsFailedStatus(existingItem.Status))
                {
                    _modelService.CancelOperation(existingItem);
                    return true;
                }

                await _dialogService.ShowDialogAsync<WarningDialogViewModel, bool>(vm =>
                {
                    vm.Title = "Duplicate Model";
                    vm.Message = $"Model '{modelName}' already exists.";
                    vm.PrimaryButtonText = "OK";
                    vm.IsSecondaryButtonVisible = false;
                });
                return false;
            }

            return true;
        }

        private bool IsFailedStatus(ModelStatus status)
        {
            // DownloadFailed is not included, so a same-named model whose download failed still
            // blocks a new upload or conversion.
            return status == ModelStatus.UploadFailed || status == ModelStatus.ConvertFailed;
        }

        private string ResolveDownloadLink(ConvertModelDialogResult result)
        {
            // LocalPath, HuggingFace and ModelScope sources each need their own non-empty field.
            // If that field is empty, or the source is anything else, the result is an empty
            // string.
            if (result.Source == ConversionSource.LocalPath && !string.IsNullOrEmpty(result.LocalPath))
            {
                return $"Local: {result.LocalPath}";
            }

            if (result.Source == ConversionSource.HuggingFace && !string.IsNullOrEmpty(result.ModelId))
            {
                return $"https://huggingface.co/{result.ModelId}";
            }

            if (result.Source == ConversionSource.ModelScope && !string.IsNullOrEmpty(result.ModelId))
            {
                return $"https://www.modelscope.cn/models/{result.ModelId}";
            }

            return string.Empty;
        }

        public void Dispose()
        {
            // Each handler is removed from the same event it was added to in the constructor, so
            // the services no longer reference this view model.
            _modelService.ActiveModelsChanged -= OnActiveModelsChanged;
            _modelService.PropertyChanged -= OnModelServicePropertyChanged;
            _downloadService.DownloadProgressChanged -= OnDownloadProgressChanged;
            _downloadService.DownloadStatusChanged -= OnDownloadStatusChanged;
            _uploadService.UploadStatusChanged -= OnUploadStatusChanged;
            _conversionService.ConversionStatusChanged -= OnConversionStatusChanged;
        }
    }
}
