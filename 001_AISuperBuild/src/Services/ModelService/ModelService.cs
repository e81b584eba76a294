/*
 * Keeps the in-memory list of models shown to the user, built from the active assistant's model
 * entries in the app config, and tracks which models the runtime reports as loaded. Initialize and
 * RefreshModelList rebuild the list, marking each model Download or Available by whether a folder
 * of the same name exists under the local model hub. RefreshModelList also carries over
 * downloading, uploading or converting states, and runs whenever the config service reports a new
 * AppConfig. After each rebuild, type tags are filled in the background from the tag service's
 * cache, a remote link or the local folder, and applied through the captured UI context. Other
 * methods remove, reset or add single items and raise a change named GetAllModels.
 */
#nullable enable
using AISuperBuild.DTOs;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using AISuperBuild.Models;
using AISuperBuild.Models.Responses;
using AISuperBuild.Services.ClientService;
using AISuperBuild.Services.Configuration;
using Newtonsoft.Json;

namespace AISuperBuild.Services.ModelService
{
    public class ModelService : BaseService, IModelService
    {
        #region Fields

        private readonly IClient _clientService;
        private readonly IConfigService _configService;
        private readonly HuggingFaceTagService _tagService;

        /// <summary>
        /// Reassigned by Initialize and RefreshModelList, edited in place by the remove and
        /// placeholder methods; GetAllModels returns this list itself, not a copy.
        /// </summary>
        private List<ModelItem> _modelList = new();

        /// <summary>ModelName set of models that have a loaded ServingEngine.</summary>
        private HashSet<string> _activeModelNames = new();

        /// <summary>The UI thread's context the service was created on; null without a UI (as in tests).</summary>
        private readonly SynchronizationContext? _uiContext = SynchronizationContext.Current;

        /// <summary>Raised when the set of active (runtime-loaded) models changes.</summary>
        public event Action? ActiveModelsChanged;

        #endregion

        #region Constructors
        public ModelService(IConfigService configService, IClient clientService, HuggingFaceTagService tagService)
        {
            _clientService = clientService;
            _configService = configService;
            _tagService = tagService;

            // The handler stays attached until Dispose removes it, and each AppConfig change
            // rebuilds the list through it.
            _configService.PropertyChanged += OnConfigServicePropertyChanged;
        }

        #endregion

        #region Public Methods

        public void Initialize()
        {
            // Models whose ModelType is null or contains 'eol' in any case are left out; for
            // example, a ModelType of 'llm-EOL' is dropped.
            if (_configService.AppConfig?.ActiveAssistant?.AllModels is { } allModelInfos && allModelInfos.Any())
            {
                var filteredModels = allModelInfos.Where(m => m.ModelType != null && !m.ModelType.Contains("eol", StringComparison.OrdinalIgnoreCase)).ToList();
                var requiredModelNames = filteredModels.Where(m => !string.IsNullOrEmpty(m.FullName)).Select(m => m.FullName!).ToList();
                string localHubPath = _configService.AppConfig?.LocalModelHub ?? string.Empty;
                // Entries without a FullName are not passed on, and GetMissingModels compares
                // folder names case-sensitively.
                var missingModelsResponse = GetMissingModels(localHubPath, requiredModelNames);

                var missingModelsSet = new HashSet<string>(missingModelsResponse.MissingModels); 

                _modelList = filteredModels.Select(info =>
                    {
                        // A model without a FullName can never match a folder, so it is always
                        // marked Available.
                        var status = !string.IsNullOrEmpty(info.FullName) && missingModelsSet.Contains(info.FullName) ? ModelStatus.Download : ModelStatus.Available;
                        return new ModelItem
                        {
                            ModelInfo = info,
                            Status = status,
                            Progress = 0,
                            IsSelected = false
                        };
                    })
                    .ToList();
            }
            else
            {
                _modelList = new List<ModelItem>();
            }

            if (_modelList.Any())
            {
                // The task is discarded, so Initialize returns before any tag is loaded and tags
                // show up on the items as they arrive.
                _ = LoadTagsAsync(_modelList);
            }

            // The change is named after the GetAllModels method and is raised even when the list
            // ends up empty.
            OnPropertyChanged(nameof(GetAllModels));
        }

        /// <summary>
        /// Returns the live list: later in-place removals and additions show through it, but a
        /// rebuild swaps in a different list.
        /// </summary>
        public IEnumerable<ModelItem> GetAllModels()
        {
            return _modelList;
        }

        private async Task LoadTagsAsync(List<ModelItem> models)
        {
            // Read once per run; an empty hub path turns off the local-folder fallback below.
            string localHubPath = _configService.AppConfig?.LocalModelHub ?? string.Empty;

            // A copy: placeholders added or items removed while a lookup is awaited do not end the loop.
            foreach (var item in models.ToList())
            {
                // Skip if we already have tags (e.g. from a previous load or serialized data if it was saved back)
                if (item.TypeTags.Count > 0) continue;

                List<string> tags = new List<string>();

                // 1. Try Cache first
                if (_tagService.TryGetTagsFromCache(item.ModelInfo.DownloadLink, item.ModelInfo.FullName, out var cachedTags))
                {
                    // A cache hit is used as it is, without the 'Unknown' substitution applied to
                    // fresh lookups.
                    tags = new List<string>(cachedTags);
                }
                else
                {
                    // 2. Try Remote DownloadLink
                    if (!string.IsNullOrEmpty(item.ModelInfo.DownloadLink) && item.ModelInfo.DownloadLink.StartsWith("http", StringComparison.OrdinalIgnoreCase))
                    {
                        // Only links starting with 'http', in any case, are looked up remotely;
                        // other links go straight to the local fallback.
                        tags = await _tagService.GetTagsAsync(item.ModelInfo.DownloadLink);
                    }

                    // 3. Fallback to Local Disk Heuristics if no remote tags or empty
                    if ((tags.Count == 0 || tags.Contains("Local / Unknown") || tags.Contains("Error")) && 
                        !string.IsNullOrEmpty(item.ModelInfo.FullName) && !string.IsNullOrEmpty(localHubPath))
                    {
                        // Reached when the remote result is empty or contains 'Local / Unknown' or
                        // 'Error'; for FullName 'm1' the folder hub/m1 is read, and its result
                        // replaces the remote tags completely.
                        string localPath = Path.Combine(localHubPath, item.ModelInfo.FullName);
                        tags = _tagService.GetTagsFromLocalModel(localPath, item.ModelInfo.FullName);
                    }

                    // Empty or error results collapse to the single tag 'Unknown', so every
                    // looked-up item ends with at least one tag and a later run over the same item
                    // skips it.
                    if (tags.Count == 0 || tags.Contains("Error"))
                    {
                        tags.Clear();
                        tags.Add("Unknown");
                    }
                }

                // TypeTags is replaced on the dispatcher thread, so the list's tag column (a
                // converter's copy) is rebuilt. Entries are added without duplicates.
                OnUiThread(() => item.TypeTags = new ObservableCollection<string>(tags.Distinct()));
            }
        }

        /// <summary>
        /// 保留正在传输的条目，从 AppConfig 重建 _modelList 并刷新 UI
        /// </summary>
        public void RefreshModelList()
        {
            // ① 保存进行中的传输状态（以 FullName 为键，避免重复）
            var activeTransfers = _modelList
                .Where(m => m.Status == ModelStatus.Downloading
                         || m.Status == ModelStatus.Uploading
                         || m.Status == ModelStatus.Converting)
                .Where(m => !string.IsNullOrEmpty(m.ModelInfo.FullName))
                .ToDictionary(
                    m => m.ModelInfo.FullName!,
                    m => (m.Status, m.Progress));

            // ② 从配置重建基础列表
            if (_configService.AppConfig?.ActiveAssistant?.AllModels is { } allModelInfos && allModelInfos.Any())
            {
                // Same filter and status rule as Initialize; the items are created fresh, so
                // nothing from the old items survives except the transfer state restored below.
                var filteredModels = allModelInfos.Where(m => m.ModelType != null && !m.ModelType.Contains("eol", StringComparison.OrdinalIgnoreCase)).ToList();
                var requiredModelNames = filteredModels.Where(m => !string.IsNullOrEmpty(m.FullName)).Select(m => m.FullName!).ToList();
                string localHubPath = _configService.AppConfig?.LocalModelHub ?? string.Empty;
                var missingModelsResponse = GetMissingModels(localHubPath, requiredModelNames);
                
                var missingModelsSet = new HashSet<string>(missingModelsResponse.MissingModels); 
                
                _modelList = filteredModels
                    .Select(info => 
                    {
                        var status = !string.IsNullOrEmpty(info.FullName) && missingModelsSet.Contains(info.FullName) ? ModelStatus.Download : ModelStatus.Available;
                        return new ModelItem
                        {
                            ModelInfo = info,
                            Status = status,
                            Progress = 0,
                            IsSelected = false
                        };
                    })
                    .ToList();
            }
            else
            {
                _modelList = new List<ModelItem>();
            }

            // ③ 将传输中的状态恢复到新列表中
            foreach (var item in _modelList)
            {
                // Matching is by exact FullName; for example, an item that was Downloading at 40
                // comes back Downloading at 40 instead of the status just computed, and transfers
                // whose model left the config are dropped.
                if (item.ModelInfo.FullName != null &&
                    activeTransfers.TryGetValue(item.ModelInfo.FullName, out var state))
                {
                    item.Status   = state.Status;
                    item.Progress = state.Progress;
                }
            }

            if (_modelList.Any())
            {
                _ = LoadTagsAsync(_modelList);
            }

            OnPropertyChanged(nameof(GetAllModels));
        }
        /// <summary>
        /// 监听配置文件更新的方法
        /// </summary>
        private void OnConfigServicePropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // 只要配置服务通知 AppConfig 发生变化了
            if (e.PropertyName == nameof(IConfigService.AppConfig))
            {
                // 重新拉取最新的完整列表
                RefreshModelList();
            }
        }

        /// <summary>
        /// Only the item's status and progress change here; the transfer itself is not started by
        /// this method.
        /// </summary>
        public void RetryDownload(ModelItem item)
        {
            if (item == null) return;

            item.Status = ModelStatus.Downloading;
            item.Progress = 0;
        }

        /// <summary>
        /// Removes the item and raises the change even when the item was not in the list; no
        /// running transfer is stopped here.
        /// </summary>
        public void CancelOperation(ModelItem item)
        {
            if (item == null) return;

            
            _modelList.Remove(item);
            OnPropertyChanged(nameof(GetAllModels));
        }

        /// <summary>
        /// Unlike CancelOperation, the change is raised only when the item was actually in the
        /// list.
        /// </summary>
        public void RemoveLocalModel(ModelItem item)
        {
            if (item == null) return;

            if (_modelList.Contains(item))
            {
                _modelList.Remove(item);
                OnPropertyChanged(nameof(GetAllModels));
            }
        }

        /// <summary>
        /// The client's removal is awaited first, so if it throws, the list is left as it was.
        /// </summary>
        public async Task RemoveModelAsync(ModelItem item)
        {
            if (item?.ModelInfo?.FullName == null)
                throw new ArgumentNullException(nameof(item), "ModelItem or its FullName cannot be null.");

            await _clientService.RemoveModelAsync(item.ModelInfo.FullName);

            // Looked up by FullName rather than by reference, since a rebuild may have replaced
            // the item the caller holds.
            var itemToRestore = _modelList.FirstOrDefault(m => m.ModelInfo.FullName == item.ModelInfo.FullName);
            if (itemToRestore != null)
            {
                // A config-created model stays in the list and goes back to the
                // "Download" state instead of being removed entirely.
                if (string.Equals(itemToRestore.ModelInfo.ModelCreatorType, "ConfigCreated", StringComparison.Ordinal))
                {
                    // Only the status changes here, so no list change is raised.
                    itemToRestore.Status = ModelStatus.Download;
                }
                else
                {
                    _modelList.Remove(itemToRestore);
                    OnPropertyChanged(nameof(GetAllModels));
                }
            }
        }

        /// <summary>
        /// Compares each required name with the names of the hub's direct subfolders,
        /// case-sensitively; required ['a', 'b'] with folders 'a' and 'c' gives MissingModels
        /// ['b'].
        /// </summary>
        public MissingModelsResponse GetMissingModels(string modelsAbsPath, IEnumerable<string> requiredModels)
        {
            // Without a hub path (none in the config) every required model is missing.
            if (string.IsNullOrEmpty(modelsAbsPath))
                return new MissingModelsResponse { MissingModels = requiredModels.ToList(), ModelsDirectoryPath = modelsAbsPath };

            var modelsDir = new DirectoryInfo(modelsAbsPath);

            if (!modelsDir.Exists)
            {
                // A hub path that does not exist yet is created, and since the new folder is
                // empty, every required model is reported missing.
                Directory.CreateDirectory(modelsAbsPath);
                return new MissingModelsResponse
                {
                    MissingModels = requiredModels.ToList(),
                    ModelsDirectoryPath = modelsAbsPath
                };
            }

            // Only folder names count; a folder's contents are not checked, so an empty folder
            // with the right name counts as present.
            var existingModelDirs = modelsDir.GetDirectories()
                .Select(d => d.Name)
                .ToHashSet();

            var missingModels = requiredModels
                .Where(model => !existingModelDirs.Contains(model))
                .ToList();

            return new MissingModelsResponse
            {
                MissingModels = missingModels,
                ModelsDirectoryPath = modelsAbsPath
            };
        }

        /// <summary>
        /// Null or empty names are dropped and the rest are kept as given, so IsModelActive matches
        /// case-sensitively.
        /// </summary>
        public void UpdateActiveModels(IEnumerable<string> activeModels)
        {
            var lowercased = activeModels
                .Where(n => !string.IsNullOrEmpty(n))
                .ToHashSet();

            // The event fires only when the set's contents differ, so a repeated report of the
            // same models raises nothing.
            if (!_activeModelNames.SetEquals(lowercased))
            {
                _activeModelNames = lowercased;
                ActiveModelsChanged?.Invoke();
            }
        }

        public bool IsModelActive(string modelFullName) => _activeModelNames.Contains(modelFullName);

        /// <summary>
        /// An existing item whose FullName matches ignoring case is reused and reset to
        /// ReadyForUploading at progress 0 instead of adding a second entry; no tag fetch is
        /// started for it.
        /// </summary>
        public ModelItem CreatePlaceholderModel(string folderName, string modelType, string? sourcePathOrId = null)
        {
            // Check if the model already exists in the current list to prevent duplicates when appending/uploading from disk
            var existing = _modelList.FirstOrDefault(m => string.Equals(m.ModelInfo?.FullName, folderName, StringComparison.OrdinalIgnoreCase));
            if (existing != null)
            {
                existing.Status = ModelStatus.ReadyForUploading;
                existing.Progress = 0;
                OnPropertyChanged(nameof(GetAllModels));
                return existing;
            }

            // New items get the fixed ShortName 'Custom Uploaded Model', with the folder name as
            // FullName.
            var newItem = new ModelItem
            {
                ModelInfo = new AIModelInfo
                {
                    FullName = folderName,
                    ShortName = "Custom Uploaded Model",
                    ModelType = modelType
                },
                Status = ModelStatus.ReadyForUploading,
                IsSelected = false,
                Progress = 0
            };
            
            // 初始化空标签，后续异步解析并刷新
            newItem.TypeTags.Add("Unknown");
            _modelList.Add(newItem);
            OnPropertyChanged(nameof(GetAllModels));
            
            if (!string.IsNullOrEmpty(sourcePathOrId))
            {
                // Started without awaiting and after the list change, so the item is visible
                // before its tags arrive.
                _ = FetchTagForPlaceholderAsync(newItem, sourcePathOrId);
            }

            return newItem;
        }

        /// <summary>
        /// Tries resolvedLink as a folder first and otherwise looks up a link starting with 'http'
        /// remotely; anything else leaves the placeholder's tags untouched.
        /// </summary>
        private async Task FetchTagForPlaceholderAsync(ModelItem item, string resolvedLink)
        {
            List<string> tags = new List<string>();
            try
            {
                // Seven is the length of 'Local: ', so 'Local: C:\models\m1' is checked as the
                // folder C:\models\m1.
                string local = resolvedLink.StartsWith("Local: ") ? resolvedLink.Substring(7) : resolvedLink;
                if (Directory.Exists(local))
                {
                    tags = _tagService.GetTagsFromLocalModel(local, item.ModelInfo.FullName ?? "");
                }
                else if (resolvedLink.StartsWith("http"))
                {
                    tags = await _tagService.GetTagsAsync(resolvedLink);
                }

                // Results that are empty or contain 'Error' or 'Unknown' are dropped, so the
                // placeholder keeps its 'Unknown' tag; a thrown exception is swallowed with the
                // same effect.
                if (tags != null && tags.Count > 0 && !tags.Contains("Error") && !tags.Contains("Unknown"))
                {
                    OnUiThread(() => item.TypeTags = new ObservableCollection<string>(tags));
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Send runs the action on the captured context and blocks until it finishes; with no
        /// context the action runs on the calling thread.
        /// </summary>
        private void OnUiThread(Action action)
        {
            if (_uiContext == null) action(); else _uiContext.Send(_ => action(), null);
        }

        #endregion

        #region IDisposable Support

        /// <summary>
        /// Unhooks the config handler so later config changes no longer rebuild this list; nothing
        /// else is released.
        /// </summary>
        public void Dispose()
        {
            _configService.PropertyChanged -= OnConfigServicePropertyChanged;
        }

        #endregion
    }
}
