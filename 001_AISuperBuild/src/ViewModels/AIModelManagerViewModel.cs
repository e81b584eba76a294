using AISuperBuild.Commands;
using AISuperBuild.Helpers;
using AISuperBuild.Models;
using AISuperBuild.Services.ClientService;
using AISuperBuild.Services.Configuration;
using AISuperBuild.Services.ModelService;
using AISuperBuild.ViewModels.Dialogs;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using static AISuperBuild.Services.Dialog.DialogService;
using AISuperBuild.Services.Dialog;
using SuperBuilderWinService;

namespace AISuperBuild.ViewModels
{
    public class AIModelManagerViewModel : BaseViewModel
    {
        private readonly IClient _clientService;
        private readonly IModelService _modelService;
        private readonly IConfigUpdateService _configUpdateService;
        private readonly SettingsService _settingsService;
        private readonly IDialogService _dialogService;

        private bool _isInitialized = false;
        private ModelConfiguration _selectedConfiguration;
        private bool _isModelSelectorOpen;

        private const int MAX_RETRIES = 5;
        private const int RETRY_INTERVAL_MS = 2000;

        /// <summary>The UI thread's context the view model was created on; null without a UI (as in tests).</summary>
        private readonly SynchronizationContext? _uiContext = SynchronizationContext.Current;

        /// <summary>
        /// The collection of model configurations displayed in the UI.
        /// </summary>
        public ObservableCollection<ModelConfiguration> AvailableConfigurations { get; }

        /// <summary>
        /// The currently selected model configuration.
        /// </summary>
        public ModelConfiguration SelectedConfiguration
        {
            get => _selectedConfiguration;
            set
            {
                // Returning early on an equal value avoids re-raising PropertyChanged and, more
                // importantly, avoids kicking off a second backend switch for the same profile.
                if (Equals(_selectedConfiguration, value))
                {
                    return; // No change
                }
                SetProperty(ref _selectedConfiguration, value);

                if (IsModelSelectorOpen)
                {
                    IsModelSelectorOpen = false;
                }

                // While LoadConfigurationsAsync is repopulating the list, _isInitialized is false,
                // so the selections it makes do not start a backend switch; only user-driven
                // changes after loading do.
                if (_isInitialized)
                {
                    // Fire-and-forget: the setter cannot await, so exceptions escaping the switch
                    // are not observed here. The switch method catches the file and backend work
                    // itself.
                    _ = OnSelectedConfigurationChangedAsync(value); // Handle switching logic
                }
            }
        }

        public event Action<bool, string> LoadingStateChanged;

        public bool IsModelSelectorOpen
        {
            get => _isModelSelectorOpen;
            set => SetProperty(ref _isModelSelectorOpen, value);
        }

        public ICommand ToggleCommand { get; }

        public AIModelManagerViewModel(IClient clientService, IModelService modelService, IConfigUpdateService configUpdateService,
                            SettingsService settingsService, IDialogService dialogService)
        {
            _clientService = clientService;
            _modelService = modelService;
            _configUpdateService = configUpdateService;
            _settingsService = settingsService;
            _dialogService = dialogService;

            // Initialize the collection and all available configurations/models
            AvailableConfigurations = new ObservableCollection<ModelConfiguration>();
                
            // The collection is still empty at this point, so this assigns null; the real
            // selection is made once LoadConfigurationsAsync finishes.
            SelectedConfiguration = AvailableConfigurations.FirstOrDefault();

            ToggleCommand = new RelayCommand(_ => { Toggle(); });

             // Not awaited: the constructor cannot be async, so loading finishes later and any
             // exception it throws goes unobserved.
             _ = LoadConfigurationsAsync();
        }

        /// <summary>
        /// Refreshes the internal list of model configurations from the settings file
        /// and updates the UI collection.
        /// </summary>
        /// <param name="targetDisplayName">
        /// Optional: The DisplayName of the configuration to select after refresh completes.
        /// If provided, the UI will automatically switch to this configuration.
        /// </param>
        public async Task RefreshConfigurationsAsync(string targetDisplayName = null)
        {
            // Determine which configuration name to select after the refresh
            string nameToSelect = targetDisplayName ?? SelectedConfiguration?.DisplayName;

            // Ensure UI updates happen on the UI thread; the unwrapped task ends when the reload
            // and reselection inside it have finished.
            await Application.Current.Dispatcher.InvokeAsync(async () =>
            {
                await LoadConfigurationsAsync();

                // Re-selects the requested or previous profile by name after the reload, because
                // the reload replaces every ModelConfiguration instance; falls back to the first
                // entry when the name has gone.
                var target = AvailableConfigurations.FirstOrDefault(c => c.DisplayName == nameToSelect) ??
                    AvailableConfigurations.FirstOrDefault();
                // The reload has already selected an equal profile, so the setter would return early:
                // run the switch here, whose own sync check skips the push when nothing changed.
                if (Equals(SelectedConfiguration, target)) await OnSelectedConfigurationChangedAsync(target);
                else SelectedConfiguration = target;
                return;
            }).Task.Unwrap();
        }

        /// <summary>
        /// Loads all existing model configurations from the JSON settings file.
        /// </summary>
        public async Task LoadConfigurationsAsync()
        {
            // Cleared first so the selection changes made while reloading do not trigger a backend
            // switch; set back to true only at the end of the method.
            _isInitialized = false;

            var assistantProfiles = await _settingsService.LoadOrCreateAssistantProfilesAsync();
            var lastSelectedAssistant = await _settingsService.GetCurAssistantConfigAsync();

            // Must dispatch to UI thread to update the UI-bound collection
            Action fill = () =>
            {
                AvailableConfigurations.Clear();

                foreach (var profile in assistantProfiles)
                {
                    AvailableConfigurations.Add(new ModelConfiguration
                    {
                        Id = ("config-" + profile.Key),
                        DisplayName = profile.Key,
                        Llm = null,
                        Embedder = null,
                        Ranker = null,
                        LlmName = profile.Value.LlmSelection
                    });
                }

                    // Falls back to the first profile when the remembered name is no longer
                    // present; stays null only when there are no profiles at all.
                    SelectedConfiguration = AvailableConfigurations.FirstOrDefault(c => c.DisplayName == lastSelectedAssistant) ??
                   AvailableConfigurations.FirstOrDefault();
                
            };
            if (_uiContext == null) fill(); else _uiContext.Send(_ => fill(), null);

            // Only the model service's list of models to keep is updated here; no backend switch
            // happens during loading.
            if (SelectedConfiguration != null)
            {
                await UpdateActiveModelsForCurrentSelection(SelectedConfiguration.DisplayName);
            }

            _isInitialized = true;
        }
    
        /// <summary>
        /// Older synchronous-style load path. async void means callers cannot await it and its
        /// exceptions go to the dispatcher.
        /// </summary>
        private async void LoadConfigurations()
        {

            // LoadAssistantConfig is async void and is not awaited, so when the file is missing,
            // the default-creation step may still be running when the selection below is made.
            LoadAssistantConfig();

            // Set default selected assistant
            var lastSelectedAssistant = _settingsService.llmModelShortName;
            // Overwrites the short-name value read just above; only the saved current assistant
            // name is used.
            lastSelectedAssistant = await _settingsService.GetCurAssistantConfigAsync();

            // Must dispatch to UI thread to set the selected item
            Application.Current.Dispatcher.Invoke(() =>
            {

                // Falls back to an entry named "Default", not to the first entry, so this can
                // leave the selection null.
                var configToSelect = AvailableConfigurations.FirstOrDefault(c => c.DisplayName == lastSelectedAssistant)
             ?? AvailableConfigurations.FirstOrDefault(c => c.DisplayName == "Default");

                // Set the property directly to trigger the setter logic
                SelectedConfiguration = configToSelect;
            });

            // Allow time for the UI binding to complete before setting initialized flag
            await Task.Delay(1);
            // Set after a one-millisecond delay so the selection assignment above does not trigger
            // a backend switch.
            _isInitialized = true;
        }

        /// <summary>
        /// Only profiles whose IsAvailable is true are listed; a missing IsAvailable reads as false
        /// and hides the profile. Parse errors are rethrown.
        /// </summary>
        private async void LoadAssistantConfig()
        {
                AvailableConfigurations.Clear();

            string filePath = PathHelper.GetAssistantsConfigPath();

            // Check if the config file exists
            if (File.Exists(filePath))
            {
                try
                {
                    // Read entire JSON file
                    string json = File.ReadAllText(filePath);
                    var root = JObject.Parse(json);

                    // Iterate through each property
                    foreach (var property in root.Properties())
                    {
                        string key = property.Name;
                        var valueToken = property.Value;

                        // Build an assistant card only if IsAvailable == true
                        if (valueToken is JObject obj && obj.Value<bool>("IsAvailable"))
                        {
                            Application.Current.Dispatcher.Invoke(() =>
                            {
                                AvailableConfigurations.Add(new ModelConfiguration
                                {
                                    Id = ("config-" + key),
                                    DisplayName = key,
                                    Llm = null,
                                    Embedder = null,
                                    Ranker = null,
                                    LlmName = obj.Value<string>("LlmSelection")
                                });
                            });
                        }
                    }
                    // Returning here means the default-creation step below runs only when the file
                    // does not exist, never for an existing but empty file.
                    return;
                }
                catch (Exception)
                {
                    throw;
                }
            }

            // Reached only when the assistants file is absent.
            await CreateDefaultConfigurationsAsync(filePath); // creates default
        }

        /// <summary>
        /// Writes a fresh assistants file with one profile, keyed by
        /// _settingsService.llmModelShortName, while the UI entry is named "Default". Any failure
        /// during the write is swallowed, so the UI entry can exist without a file.
        /// </summary>
        private async Task CreateDefaultConfigurationsAsync(string filePath)
        {
            // Add a "Default" assistant entry
            AvailableConfigurations.Add(new ModelConfiguration
            {
                Id = "config-default",
                DisplayName = "Default",
                Llm = null,
                Embedder = null,
                Ranker = null
            });

            try
            {
                // Define safe defaults for the Default assistant
                string? llmModel = "Qwen3-8B-int4-ov";
                string? embeddingModel = "bge-base-en-v1.5-int8-ov";   
                string? rerankerModel = "bge-reranker-base-int8-ov";

                // Try to read backend config to set active models if currently available
                string jsonString = await _clientService.GetConfigAsync("");
                // Models the backend already has active take precedence over the built-in names,
                // so a first run does not force a model reload. Any type that is missing keeps its
                // default.
                if (!string.IsNullOrEmpty(jsonString))
                {
                    var configObj = JObject.Parse(jsonString);
                    var modelsArray = configObj.SelectToken("ActiveAssistant.models") as JArray;
                    if (modelsArray != null)
                    {
                        var llm = modelsArray.FirstOrDefault(m => m.Value<string>("model_type") == "chat_model");
                        var emb = modelsArray.FirstOrDefault(m => m.Value<string>("model_type") == "embedding_model");
                        var rnk = modelsArray.FirstOrDefault(m => m.Value<string>("model_type") == "ranker_model");

                        llmModel = llm?.Value<string>("full_name") ?? llmModel;
                        embeddingModel = emb?.Value<string>("full_name") ?? embeddingModel;
                        rerankerModel = rnk?.Value<string>("full_name") ?? rerankerModel;
                    }
                }



                // These keys mirror the settings that IsConfigurationSyncedWithBackendAsync
                // compares, so a newly created profile can match a backend that holds the same
                // values.
                var defaultSettings = new JObject
                {
                    ["max_token"] = 1024,
                    ["temperature"] = 0.0,
                    ["use_semantic_splitter"] = false,
                    ["chunk_size"] = 120,
                    ["advanced_parsing"] = false,
                    ["knowledge_base_only"] = false,
                    ["retriever_top_k"] = 15,
                    ["reranker_top_k"] = 4,
                    ["reranker_threshold"] = 0,
                    ["system_prompt"] = "Using the information contained in the context, give a comprehensive answer to the question.\r\nPlease provide answer with full sentence, and don't end a sentence with colon.\r\nIf the context is not relevant, please answer the question by using your own knowledge about the topic.",
                    ["query_rewriting"] = false,
                    ["collect_metrics"] = false,
                    ["display_references"] = 2,
                    ["reference_threshold"] = 0.1,
                    ["streaming_batch_size"] = 1,
                    ["input_prompt_safety_threshold"] = 0.75,

                    ["LlmSelection"] = llmModel,
                    ["EmbeddingSelection"] = embeddingModel,
                    ["RerankerSelection"] = rerankerModel,
                    ["Date"] = DateTime.UtcNow.ToString("o"),
                    ["IsAvailable"] = true
                };

                // The new object replaces the whole file; it is only written when no file existed.
                var newAssistantsJson = new JObject
                {
                    [_settingsService.llmModelShortName] = defaultSettings
                };

                await File.WriteAllTextAsync(filePath, newAssistantsJson.ToString(Formatting.Indented));
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Resolves each selection under the local models folder and asks the backend to load them.
        /// Returns true only for the exact reply "Models are loaded"; a missing file, a missing
        /// profile or any exception gives false.
        /// </summary>
        private async Task<bool> SetModelsAsync(string assistantName)
        {
            string llmPath = string.Empty;
            string embedPath = string.Empty;
            string rerankPath = string.Empty;
            string filePath = PathHelper.GetAssistantsConfigPath();

            if (File.Exists(filePath))
            {
                try
                {
                    // Read entire JSON file
                    string json = File.ReadAllText(filePath);
                    var root = JObject.Parse(json);

                    var targetConfig = root[assistantName];

                    if (targetConfig != null)
                    {

                        // A null selection becomes the bare folder path, not null, so the backend
                        // still receives three paths.
                        llmPath = Path.Combine("C:\\ProgramData\\IntelAIA\\local_models", targetConfig.Value<string>("LlmSelection") ?? string.Empty);
                        embedPath = Path.Combine("C:\\ProgramData\\IntelAIA\\local_models", targetConfig.Value<string>("EmbeddingSelection") ?? string.Empty);
                        rerankPath = Path.Combine("C:\\ProgramData\\IntelAIA\\local_models", targetConfig.Value<string>("RerankerSelection") ?? string.Empty);

                        // Await the task; the C++ side will block until complete.
                        var response = await _clientService.SetModelsAsync(llmPath, embedPath, rerankPath);

                        // Exact, case-sensitive comparison of the reply text.
                        if (response.ModelsLoaded != "Models are loaded")
                        {
                            return false;
                        }
                        else
                        {
                            return true;
                        }
                    }
                    return false;
                }
                catch (Exception)
                {
                }
            }

            return false;
        }
        /// <summary>
        /// Fetches the current backend config and compares it to the selected assistant's saved config.
        /// </summary>
        private async Task<bool> IsConfigurationSyncedWithBackendAsync(string assistantName)
        {
            try
            {
                // 1. Get the config the user WANTS (from assistants.json)
                string filePath = PathHelper.GetAssistantsConfigPath();
                if (!File.Exists(filePath)) return false;

                var root = JObject.Parse(await File.ReadAllTextAsync(filePath));
                var targetConfig = root[assistantName];
                if (targetConfig == null) return false;

                // 2. Get the config the backend CURRENTLY HAS
                string currentBackendJson = await _clientService.GetConfigAsync("");
                if (string.IsNullOrEmpty(currentBackendJson)) return false;

                var backendRoot = JObject.Parse(currentBackendJson);
                var activeAssistant = backendRoot["ActiveAssistant"];
                if (activeAssistant == null) return false;

                var backendModels = activeAssistant["models"] as JArray;

                // Returns "" for a missing model type, which matches a profile whose selection is
                // also missing (both sides default to "").
                string GetBackendModelNameSafe(string type)
                    => backendModels?.FirstOrDefault(m => m.Value<string>("model_type") == type)
                        ?.Value<string>("full_name") ?? "";

                // Helpers for comparison
                bool AreFloatsEqual(string key)
                    => Math.Abs(targetConfig.Value<double>(key) - activeAssistant.Value<double>(key)) < 0.001;

                bool AreIntsEqual(string key)
                    => targetConfig.Value<int>(key) == activeAssistant.Value<int>(key);

                bool AreBoolsEqual(string key)
                    => targetConfig.Value<bool>(key) == activeAssistant.Value<bool>(key);

                // 3. Compare Settings

                // A. Compare Model Selections
                if (!string.Equals(
                    targetConfig.Value<string>("LlmSelection") ?? "",
                    GetBackendModelNameSafe("chat_model"),
                    StringComparison.OrdinalIgnoreCase))
                    return false;

                if (!string.Equals(
                    targetConfig.Value<string>("EmbeddingSelection") ?? "",
                    GetBackendModelNameSafe("embedding_model"),
                    StringComparison.OrdinalIgnoreCase))
                    return false;

                if (!string.Equals(
                    targetConfig.Value<string>("RerankerSelection") ?? "",
                    GetBackendModelNameSafe("ranker_model"),
                    StringComparison.OrdinalIgnoreCase))
                    return false;

                // B. Compare System Prompt
                if (targetConfig.Value<string>("system_prompt") != activeAssistant.Value<string>("system_prompt"))
                    return false;

                // C. Compare Numeric Values (Handling floating point tolerance)
                if (!AreFloatsEqual("temperature")) return false;
                // Integer and boolean checks are exact; a key missing on one side reads as 0 or
                // false and only differs if the other side is non-default.
                if (!AreIntsEqual("max_token")) return false;
                if (!AreIntsEqual("retriever_top_k")) return false;
                if (!AreIntsEqual("reranker_top_k")) return false;
                if (!AreFloatsEqual("reranker_threshold")) return false;

                // D. Compare Booleans
                if (!AreBoolsEqual("knowledge_base_only")) return false;
                if (!AreBoolsEqual("query_rewriting")) return false;
                // Compared as a float so a threshold such as 0.75 is not truncated to 0 by an
                // integer read.
                if (!AreFloatsEqual("input_prompt_safety_threshold")) return false; // Safety is float usually
                if (!AreBoolsEqual("advanced_parsing")) return false;
                if (!AreIntsEqual("chunk_size")) return false;
                if (!AreBoolsEqual("use_semantic_splitter")) return false;
                if (!AreIntsEqual("display_references")) return false;
                if (!AreFloatsEqual("reference_threshold")) return false;
                if (!AreIntsEqual("streaming_batch_size")) return false;
                if (!AreBoolsEqual("collect_metrics")) return false;

                // The order of the checks does not matter; the first mismatch returns false.
                return true; // Everything matches!
            }
            catch (Exception)
            {
                // If anything fails, assume we are out of sync to force an update
                return false;
            }
        }

        /// <summary>
        /// Switch pipeline for a newly selected profile: skip when the backend already holds this
        /// profile with matching models and settings, otherwise record the choice, push models and
        /// parameters, and reload. LoadingStateChanged(true) is raised first and the finally block
        /// always raises (false), so every early return and swallowed failure still clears the busy
        /// state.
        /// </summary>
        private async Task OnSelectedConfigurationChangedAsync(ModelConfiguration newConfig)
        {
            try
            {
                if (newConfig == null)
                {
                    return;
                }

                LoadingStateChanged?.Invoke(true, "Updating AI model, please wait...");

                // 1. OPTIMIZATION: Check if we are already there (UI & Backend are in sync)
                var currentBackendAssistant = await _settingsService.GetCurAssistantConfigAsync();

                // Both the saved current name and a full settings comparison must match before
                // skipping; a matching name alone is not enough, because the backend may have been
                // changed from elsewhere since the name was saved.
                if (currentBackendAssistant == newConfig?.DisplayName)
                {
                    // Already switched! Stop here.
                    if (await IsConfigurationSyncedWithBackendAsync(newConfig.DisplayName))
                    {
                        LoadingStateChanged?.Invoke(false, string.Empty);
                        return;
                    }
                }

                // 2. Update Local Memory (Model Service)
                await UpdateActiveModelsForCurrentSelection(newConfig.DisplayName);

                // 3. Update Local File (current_assistant_mode.json)
                // This ensures if user closes app NOW, it remembers the choice.
                try
                {
                    string currentAssistantFilePath = PathHelper.GetCurrentAssistantModeConfigPath();
                    // If the current-assistant file is missing or unreadable, the exception skips
                    // the write too, so the choice is not persisted in that case.
                    var localJson = JObject.Parse(File.ReadAllText(currentAssistantFilePath));
                    string prevAssistantName = localJson.Value<string>("cur_assistant") ?? string.Empty;

                    var currentAssistantJson = new JObject
                    {
                        ["cur_assistant"] = newConfig.DisplayName
                    };
                    await File.WriteAllTextAsync(currentAssistantFilePath, currentAssistantJson.ToString(Formatting.Indented));
                }
                catch (Exception) { }

                // 4. Update Backend Configuration (Only if switching assistants)
                // This includes Models + Parameters (Temp, TopP, etc.)
                string assistantConfigFilePath = PathHelper.GetAssistantsConfigPath();

                if (File.Exists(assistantConfigFilePath))
                {
                    try
                    {
                        string json = File.ReadAllText(assistantConfigFilePath);
                        JObject assistantsJson = JObject.Parse(json);
                        // The backend models are read before anything is sent, so the change check
                        // compares against the state from before this switch.
                        JToken selectedAssistantJson = assistantsJson[newConfig.DisplayName];
                        // Get current backend state to decide if model load is needed
                        var backendModels = await GetCurrentBackendModelsAsync();

                        if (selectedAssistantJson != null)
                        {
                            // A. Save the file
                            await _configUpdateService.UpdateConfigurationAsync(selectedAssistantJson.ToString());

                            string targetLlm = selectedAssistantJson.Value<string>("LlmSelection") ?? "";
                            string targetEmbed = selectedAssistantJson.Value<string>("EmbeddingSelection") ?? "";
                            string targetRerank = selectedAssistantJson.Value<string>("RerankerSelection") ?? "";

                            // A null or empty backend name differs from any non-empty selection,
                            // so an unreachable backend (which reports empty names) takes the full
                            // model-reload path.
                            bool llmChanged = !string.Equals(backendModels.llm, targetLlm, StringComparison.OrdinalIgnoreCase);
                            bool embedChanged = !string.Equals(backendModels.embedding, targetEmbed, StringComparison.OrdinalIgnoreCase);
                            bool rerankChanged = !string.Equals(backendModels.reranker, targetRerank, StringComparison.OrdinalIgnoreCase);

                            // CHECK: Are models changing?
                            if (llmChanged || embedChanged || rerankChanged)
                            {
                                // The order matters: register the active models, load them by
                                // path, wait, confirm the service is up, then load explicitly.
                                // Parameters go last, after the server is back, so they are not
                                // lost to a reload.
                                await UpdatedSetActiveModelAsync(assistantsJson, newConfig.DisplayName);

                                // The LLM_Server.py --active endpoint now automatically loads the models.
                                await SetModelsAsync(newConfig.DisplayName);

                                // A fixed three-second pause gives the service time to begin
                                // restarting before readiness is polled.
                                await Task.Delay(3000);
                                // Keep the redundant LoadModels(), as it ensures the model is loaded after the server configuration updates.
                                // A service that is not ready (already reported) ends the switch.
                                if (!await CheckBackendServiceReadyAsync()) return;
                                await LoadBackendModelsAsync();

                                // B. Update Backend Parameters (Temperature, etc.) regardless of model change
                                if (!await UpdatedParametersAsync(assistantsJson, newConfig.DisplayName))
                                {
                                }
                            }
                            else
                            {
                                // C. Update Backend Parameters (Temperature, etc.) regardless of model change
                                await UpdatedParametersAsync(assistantsJson, newConfig.DisplayName);

                                // D. Inform backend it's ready (used by C++ caching logic)
                                if (!await CheckBackendServiceReadyAsync()) return;
                                await LoadBackendModelsAsync();
                            }

                            // Final check: after ALL updates are sent, 
                            // query what the backend ACTUALLY holds.
                            var finalBackendModels = await GetCurrentBackendModelsAsync();
                        }

                        return;
                    }
                    catch (Exception ex)
                    {
                        await _dialogService.ShowDialogAsync<MessageDialogViewModel, bool?>(vm =>
                        {
                            vm.Title = "Configuration Error";
                            vm.Message = $"Failed to switch the AI assistant: {ex.Message}";
                        });
                        return;
                    }
                }
            }
            finally
            {
                LoadingStateChanged?.Invoke(false, string.Empty);
            }
        }

        /// <summary>
        /// Reports the backend's active model full names by type. Every failure, and any type that
        /// is absent, becomes an empty string, never null.
        /// </summary>
        private async Task<(string? llm, string? embedding, string? reranker)> GetCurrentBackendModelsAsync()
        {
            try
            {
                var jsonString = await _clientService.GetConfigAsync("");
                if (string.IsNullOrEmpty(jsonString))
                {
                    return (string.Empty, string.Empty, string.Empty);
                }

                var configObj = JObject.Parse(jsonString);
                var modelsArray = configObj.SelectToken("ActiveAssistant.models") as JArray;
                if (modelsArray != null)
                {
                    string? llmName = modelsArray.FirstOrDefault(m => m.Value<string>("model_type") == "chat_model")
                                        ?.Value<string>("full_name") ?? string.Empty;
                                        
                    string? embedName = modelsArray.FirstOrDefault(m => m.Value<string>("model_type") == "embedding_model")
                                         ?.Value<string>("full_name") ?? string.Empty;
                                         
                    string? rerankerName = modelsArray.FirstOrDefault(m => m.Value<string>("model_type") == "ranker_model")
                                           ?.Value<string>("full_name") ?? string.Empty;
                    
                    return (llmName, embedName, rerankerName);               
                }
            }
            catch (Exception)
            {
            }
            return (string.Empty, string.Empty, string.Empty);
        }

        /// <summary>
        /// Sends every setting of the selected profile except the model selections and file
        /// bookkeeping fields. Values are forwarded with their JSON types; nested values are sent
        /// as text. Returns false when the profile is missing or anything throws.
        /// </summary>
        private async Task<bool> UpdatedParametersAsync(JObject assistantsJson, string assistantName)
        {
            try
            {
                var parameterManager = new ParameterManager();

                // Looks up the profile the switch was started for, so a selection change made
                // mid-switch does not send another profile's parameters with these models.
                var parametersJson = assistantsJson[assistantName] as JObject;
                if (parametersJson != null)
                {
                    // Fields to exclude from parameters (they are identified by model_type in models array)
                    var excludedFields = new HashSet<string>
                    {
                        "LlmSelection", "EmbeddingSelection", "RerankerSelection",
                        "Date", "IsAvailable"
                    };

                    // Iterate through all properties generically
                    foreach (var property in parametersJson.Properties())
                    {
                        if (!excludedFields.Contains(property.Name))
                        {
                            object value;

                            // Check the actual type of the value
                            switch (property.Value.Type)
                            {
                                case JTokenType.Integer:
                                    // Integer values that do not fit in an int throw here, and the
                                    // exception ends the method with false.
                                    value = property.Value.ToObject<int>();
                                    break;
                                case JTokenType.Float:
                                    value = property.Value.ToObject<double>();
                                    break;
                                case JTokenType.String:
                                    value = property.Value.ToObject<string>();
                                    break;
                                case JTokenType.Boolean:
                                    value = property.Value.ToObject<bool>();
                                    break;
                                default:
                                    // For complex types, treat as string
                                    value = property.Value.ToString();
                                    break;
                            }

                            // Use SetFieldValue to store it properly
                            parameterManager.SetFieldValue(property.Name, value);
                        }
                    }

                    string jsonString = parameterManager.ToJsonString(true);
                    await _clientService.SetParametersAsync(jsonString);

                    return true;
                }
                else
                {
                    return false;
                }
            }
            catch (Exception)
            {
                return false;
            }

  
        }


        private string _loadingStatusMessage = "Initiating...";

        /// <summary>
        /// Gets or sets the current status message displayed during model loading process.
        /// </summary>
        public string LoadingStatusMessage
        {
            get => _loadingStatusMessage;
            set => SetProperty(ref _loadingStatusMessage, value);
        }

        /// <summary>
        /// Shows a dialog and returns false when the backend reports a load failure. Callers in the
        /// switch path do not check the result.
        /// </summary>
        private async Task<bool> LoadBackendModelsAsync()
        {
            // Explicitly load the model into memory after the configuration is updated.
            // This is required because the /config/ endpoint only updates file paths, it doesn't load.
            LoadingStatusMessage = "Loading AI model, please wait...";

            if (!await _clientService.LoadModelsAsync())
            {
                await _dialogService.ShowDialogAsync<MessageDialogViewModel, bool?>(vm =>
                {
                    vm.Title = "Model Loading Error";
                    vm.Message = "The backend failed to load the AI models.";
                });

                return false;
            }
            return true;
        }

        /// <summary>
        /// Checks if the backend AI service is running and ready to accept requests.
        /// Attempts 5 times with a 2-second delay.
        /// </summary>
        private async Task<bool> CheckBackendServiceReadyAsync()
        {
            for (int i = 0; i < MAX_RETRIES; i++)
            {
                // Update status message so the user knows it's checking
                LoadingStatusMessage = $"Checking service... ( {i + 1}/{MAX_RETRIES})";
                try
                {
                    // This calls the C++ NativeClient's CheckPyllmStatus() via gRPC
                    string status = await _clientService.CheckPyllmStatusAsync();

                    // A null status throws and is handled like a connection error, so it leads to
                    // a retry.
                    if (status.Equals("ready", StringComparison.OrdinalIgnoreCase))
                    {
                        return true; // Success!
                    }
                }
                catch (Exception)
                {
                    // Catch any gRPC connection errors and ignore, we will retry
                }

                // If we haven't reached the max retries, wait before trying again
                if (i < MAX_RETRIES - 1)
                {
                    await Task.Delay(RETRY_INTERVAL_MS);
                }
            }

            // If we exit the loop, all 5 attempts failed.
            await _dialogService.ShowDialogAsync<MessageDialogViewModel, bool?>(vm =>
            {
                vm.Title = "Connection Error";
                vm.Message = "Unable to connect to the backend AI service.";
            });

            return false;
        }

        /// <summary>
        /// Builds the models list from the backend's catalogue of all models. The embedding and
        /// ranker entries are always the built-in fixed models, whatever the profile selects. Only
        /// the LLM comes from the profile.
        /// </summary>
        private async Task<bool> UpdatedSetActiveModelAsync(JObject assistantsJson, string assistantName)
        {
            if (SelectedConfiguration == null)
                return false;

            try
            {
                // Load the backend JSON (ActiveAssistant)
                var modelConfigJsonString = await _clientService.GetConfigAsync("");
                // Exceptions in this method are rethrown to the caller, where the switch's catch
                // ends the update before any model load or parameter push.
                var rootObj = JObject.Parse(modelConfigJsonString);

                JToken? allModels = null;

                if (rootObj.TryGetValue("ActiveAssistant", out var activeAssistantJson)
                    && activeAssistantJson is JObject activeAssistant)
                {
                    activeAssistant.TryGetValue("all_models", out allModels);
                }

                if (allModels == null || allModels.Type != JTokenType.Array)
                    return false;

                // Convert JSON "all_models" into your ModelInfo list
                var allModelsList = allModels.ToObject<List<ModelInfo>>();
                if (allModelsList == null)
                    return false;

                // Get user-selected config values
                var selectedAssistantSection = assistantsJson[assistantName];

                if (selectedAssistantSection != null)
                {
                    string llmSelection = selectedAssistantSection.Value<string>("LlmSelection");
                    // Matched by exact, case-sensitive full name. An unknown selection leaves
                    // every field of the LLM entry null, and that is still sent.
                    var llmModel = allModelsList.FirstOrDefault(model => model.FullName == llmSelection);

                    // Build final models list
                    var modelsJsonList = new List<Dictionary<string, object>>
                    {
                        new() {
                        { "short_name", "bge-base" },
                        { "full_name", "bge-base-en-v1.5-int8-ov" },
                        { "model_type", "embedding_model" },
                        { "download_link", "https://huggingface.co/OpenVINO/bge-base-en-v1.5-int8-ov" },
                        { "model_card", "https://huggingface.co/OpenVINO/bge-base-en-v1.5-int8-ov" },
                        { "commit_id", "27613bef2ba975434db95d0f3a60644d0d532dd4" },
                        { "model_creator_type", "ConfigCreated" }
                    },
                        new() {
                        { "short_name", "bge-reranker" },
                        { "full_name", "bge-reranker-base-int8-ov" },
                        { "model_type", "ranker_model" },
                        { "download_link", "https://huggingface.co/OpenVINO/bge-reranker-base-int8-ov" },
                        { "model_card", "https://huggingface.co/OpenVINO/bge-reranker-base-int8-ov" },
                        { "commit_id", "a470165293de8ed8a43eee10603a8ccc83373906" },
                        { "model_creator_type", "ConfigCreated" }
                    },

                        // LLM model chosen from user selection
                        new() {
                        { "short_name", llmModel?.ShortName },
                        { "full_name", llmModel?.FullName },
                        { "model_type", llmModel?.ModelType },
                        { "download_link", llmModel?.DownloadLink },
                        { "commit_id", llmModel?.CommitId },
                        { "model_creator_type", llmModel?.ModelCreatorType }
                    }
                    };

                    // Build request
                    var request = new SetActiveAssistantRequest
                    {
                        Assistant = "SA",
                        ModelsJson = JsonConvert.SerializeObject(modelsJsonList)
                    };

                    // Send to backend
                    SetActiveAssistantResponse response = await _clientService.SetActiveAssistantAsync(request);

                    // On failure a dialog is shown and false is returned; the caller still goes on
                    // to load models.
                    if (!response.Success)
                    {
                        // Handle update failure
                        await _dialogService.ShowDialogAsync<MessageDialogViewModel, bool?>(vm =>
                        {
                            vm.Title = "Configuration Error";
                            vm.Message = $"Failed to set the active AI assistant on the backend: {response.Message}";
                        });

                        return false;
                    }

                    return true;
                }

                return false;
            }

            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Reads the model names from the saved config file for the given assistant name
        /// and updates the ModelService to track which models should stay loaded.
        /// </summary>
        private async Task UpdateActiveModelsForCurrentSelection(string assistantName)
        {
            string filePath = PathHelper.GetAssistantsConfigPath();

            if (!File.Exists(filePath))
            {
                _modelService.UpdateActiveModels(new List<string>());
                return;
            }


            try
            {
                string json = await File.ReadAllTextAsync(filePath);
                var root = JObject.Parse(json);
                var targetConfig = root[assistantName];

                if (targetConfig != null)
                {
                    var modelNames = new List<string>
                    {
                        targetConfig.Value<string>("LlmSelection"),
                        targetConfig.Value<string>("EmbeddingSelection"),
                        targetConfig.Value<string>("RerankerSelection")
                    };

                    _modelService.UpdateActiveModels(modelNames);
                }
            }
            catch (Exception)
            {
                _modelService.UpdateActiveModels(new List<string>());
            }
        }

        private void Toggle()
        {
        }
    }
}
