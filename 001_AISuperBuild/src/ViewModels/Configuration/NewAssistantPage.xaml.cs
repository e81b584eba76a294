/*
 * Backs a form that creates or edits either an assistant profile or a parameter profile, with the
 * mode picked in OnNavigatedTo from the navigation parameter. Each form field's setter calls
 * CheckForChanges, which serializes the form and compares it with a JSON baseline captured at the
 * end of OnNavigatedTo; that comparison drives IsDirty and the cancel confirmation. Saving
 * dispatches on the mode: assistant profiles go into the dictionary that LoadAllProfiles reads
 * through SettingsService, and parameter profiles go into the set returned by
 * LoadParameterProfiles. Every exit from the page goes through the Navigate action, which the
 * creator must supply.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq; 
using AISuperBuild.Commands;
using AISuperBuild.Models;
using System.Text.Json;
using System;
using System.Threading.Tasks;
using System.Windows.Input;
using AISuperBuild.Services.Configuration;
using AISuperBuild.Services.ModelService;
using static AISuperBuild.Utilities.EnumUtils;
using System.Windows.Media.Effects;
using System.Collections.Generic;
using AISuperBuild.Services.Assistants;

namespace AISuperBuild.ViewModels.Configuration
{
    /// <summary>
    /// Keeps one page's state across navigations: OnNavigatedTo reassigns the mode and most form
    /// values each time, while the commands are built once in the constructor.
    /// </summary>
    public class NewAssistantViewModel : BaseViewModel, INotifyPropertyChanged, INavigationAware, INavigationEvents
    {


        /// <summary>
        /// Read only by LoadComboBoxOptions, to fill the three model lists.
        /// </summary>
        private readonly IModelService _modelService;
        /// <summary>
        /// Chosen by OnNavigatedTo and read by the mode switches for saving, deleting, breadcrumbs,
        /// UI labels and NavigateBack.
        /// </summary>
        private PageMode _currentMode;
        /// <summary>
        /// Null until an edit navigation records it. Validation, rename handling, the reserved-name
        /// check and the parameter-profile replacement all compare against it.
        /// </summary>
        private string _originalProfileName; // Added to track the original name for edits
        /// <summary>
        /// Keyed by assistant profile name. LoadAllProfiles assigns it asynchronously; saves and
        /// deletes change this same instance and then write the whole dictionary back through
        /// SettingsService.
        /// </summary>
        private Dictionary<string, AssistantProfile> _allAssistantProfiles;
        /// <summary>
        /// Used only to register a newly created assistant after its profile is saved.
        /// </summary>
        private readonly IAIAssistantService _assistantService;

        /// <summary>
        /// These labels and flags have private auto-setters that raise nothing themselves;
        /// UpdateUIProperties sets them and then raises PropertyChanged for each.
        /// </summary>
        public string Title { get; private set; }
        public string ParametersTitle { get; private set; }
        public string PrimaryButtonText { get; private set; }
        public bool IsAssistantSettingsVisible { get; private set; } // New property to toggle visibility
        public bool IsConfigurationNameVisible { get; private set; }
        public bool IsCancelButtonVisible { get; private set; }
        public bool IsLoadFromConfigButtonVisible { get; private set; }

        /// <summary>
        /// The serialized AssistantProfile captured at the end of OnNavigatedTo, which
        /// CheckForChanges compares against. Until it is set, any setter compares against null, so
        /// the form reads as dirty.
        /// </summary>
        private string _initialProfileStateJson;
        private bool _isDirty;

        private bool _isCancelCheckVisible;

        /// <summary>
        /// Set alongside Title in UpdateUIProperties; the Breadcrumbs collection is built
        /// separately by UpdateBreadcrumbs.
        /// </summary>
        public string BreadcrumbText { get; private set; }

        /// <summary>
        /// Called with the target view model type and a parameter. Being required, it must be set
        /// in the object initializer; calls use ?. so a null value makes navigation do nothing.
        /// </summary>
        public required Action<Type, object> Navigate { get; set; }


        public int InstanceId { get; }



        /// <summary>
        /// True when the form differs from the baseline. Only CheckForChanges and OnNavigatedTo set
        /// it, and ExecuteCancel reads it to decide whether to ask for confirmation.
        /// </summary>
        public bool IsDirty { get => _isDirty; private set => SetProperty(ref _isDirty, value); }

        /// <summary>
        /// Shows the cancel confirmation overlay; ExecuteCancel sets it to true and the
        /// CancelCheckView callback sets it back to false.
        /// </summary>
        public bool IsCancelCheckVisible
        {
            get => _isCancelCheckVisible;
            set => SetProperty(ref _isCancelCheckVisible, value);
        }
        private CancelCheckView _cancelCheckVM;
        /// <summary>
        /// Replaced with a fresh CancelCheckView on each dirty cancel. It carries the callback that
        /// hides the overlay and may navigate.
        /// </summary>
        public CancelCheckView CancelCheckVM
        {
            get => _cancelCheckVM;
            set => SetProperty(ref _cancelCheckVM, value);
        }
        private string _createButtonText = "Create";
        public string CreateButtonText { get => _createButtonText; set => SetProperty(ref _createButtonText, value); }

        private PageMode _currentPageMode;

        public PageMode CurrentPageMode
        {
            get => _currentPageMode;
            set => SetProperty(ref _currentPageMode, value);
        }

        private AIAssistantItem _assistant;
        /// <summary>
        /// Set by the edit-assistant navigation; SaveAssistantProfile copies its IsAvailable into
        /// the saved profile. The setter always raises PropertyChanged, even when the same instance
        /// is assigned again.
        /// </summary>
        public AIAssistantItem Assistant
        {
            get => _assistant;
            set
            {
                _assistant = value;
                OnPropertyChanged(nameof(Assistant));
            }
        }

        private bool _isLoadConfigDialogVisible;
        /// <summary>
        /// ShowLoadConfigDialogCommand opens the dialog and the dialog's callback closes it.
        /// </summary>
        public bool IsLoadConfigDialogVisible
        {
            get => _isLoadConfigDialogVisible;
            set => SetProperty(ref _isLoadConfigDialogVisible, value);
        }


        private bool _isProfileNameInvalid;
        /// <summary>
        /// Set by validation and by the NewProfileName setter; every accepted name assignment
        /// clears it.
        /// </summary>
        public bool IsProfileNameInvalid
        {
            get => _isProfileNameInvalid;
            set => SetProperty(ref _isProfileNameInvalid, value);
        }

        private string _profileNameErrorMessage = "This field is required";
        /// <summary>
        /// Shown with IsProfileNameInvalid. Each failing check overwrites it, and the
        /// NewProfileName setter restores this text when it accepts a value.
        /// </summary>
        public string ProfileNameErrorMessage
        {
            get => _profileNameErrorMessage;
            set => SetProperty(ref _profileNameErrorMessage, value);
        }



        private bool _isLlmSelectionInvalid;
        /// <summary>
        /// The three model-selection flags are set by IsValidNameAndModelSelection when a selection
        /// is null. Only the LLM setter clears its flag on change; the embedding and reranker flags
        /// stay set until the next validation.
        /// </summary>
        public bool IsLlmSelectionInvalid
        {
            get => _isLlmSelectionInvalid;
            set => SetProperty(ref _isLlmSelectionInvalid, value);
        }

        private bool _isEmbeddingSelectionInvalid;
        public bool IsEmbeddingSelectionInvalid
        {
            get => _isEmbeddingSelectionInvalid;
            set => SetProperty(ref _isEmbeddingSelectionInvalid, value);
        }

        private bool _isRerankerSelectionInvalid;
        public bool IsRerankerSelectionInvalid
        {
            get => _isRerankerSelectionInvalid;
            set => SetProperty(ref _isRerankerSelectionInvalid, value);
        }

        public ICommand ShowLoadConfigDialogCommand { get; }

        private LoadConfigViewModel _loadConfigVM;
        /// <summary>
        /// A new LoadConfigViewModel is built each time the dialog opens, so each opening gets its
        /// own callback.
        /// </summary>
        public LoadConfigViewModel LoadConfigVM
        {
            get => _loadConfigVM;
            set => SetProperty(ref _loadConfigVM, value);
        }

        /// <summary>
        /// Always goes to the assistant list with no parameter, bypassing the dirty check in
        /// ExecuteCancel.
        /// </summary>
        public ICommand NavigateBackCommand { get; }
        /// <summary>
        /// Rebuilt by UpdateBreadcrumbs on every navigation; it is cleared first so entries don't
        /// pile up.
        /// </summary>
        public ObservableCollection<BreadcrumbItem> Breadcrumbs { get; } = new ObservableCollection<BreadcrumbItem>();



        /// <summary>
        /// Wires every command and fills the model lists synchronously, then starts
        /// LoadAllProfiles, which finishes after an await. ChunkStrategyModes is created before
        /// anything reads it by index.
        /// </summary>
        public NewAssistantViewModel(IModelService modelService, IAIAssistantService assistantService, SettingsService settingsService)
        {
            _modelService = modelService;
            _assistantService = assistantService;
            _settingsService = settingsService;

            NavigateBackCommand = new RelayCommand(_ => Navigate?.Invoke(typeof(AIAssistantListViewModel), null));
            // The chosen parameter profile's settings fill the form; cancelling leaves it as it is.
            ShowLoadConfigDialogCommand = new RelayCommand(_ =>
            {
                // The callback hides the dialog first. The copy runs through the property setters,
                // so each copied value updates IsDirty.
                LoadConfigVM = new LoadConfigViewModel(_settingsService, profile =>
                {
                    IsLoadConfigDialogVisible = false;
                    if (profile != null) CopyParameterProfileToViewModel(profile);
                });
                IsLoadConfigDialogVisible = true;
            });

            // Order matters: index 0 maps to ChunkStrategySelectedMode false and index 1 to true,
            // both when reading a ParameterProfile and when writing one in SaveParameterProfile.
            ChunkStrategyModes = new ObservableCollection<string>
            {
                "Set Chunk Size",
                "Use Semantic Splitter"
            };
            // Empty placeholders; LoadComboBoxOptions replaces all three with filled collections
            // right after.
            LlmOptions = new ObservableCollection<string>();
            EmbeddingOptions = new ObservableCollection<string>();
            RerankerOptions = new ObservableCollection<string>();
            LoadComboBoxOptions();

            // The step commands apply no bounds of their own. Integer values move by 1, e.g.
            // ChunkSizeValue 120 goes to 121 or 119, and each change runs the setter's dirty
            // check.
            IncreaseChunkSizeCommand = new RelayCommand(p => { ChunkSizeValue++; });
            DecreaseChunkSizeCommand = new RelayCommand(p => { ChunkSizeValue--; });

            RagIngestionResetToDefaultsCommand = new RelayCommand(p => RagIngestionResetToDefaults());


            IncreaseRetrieverTopKCommand = new RelayCommand(p => { RetrieverTopKValue++; });
            DecreaseRetrieverTopKCommand = new RelayCommand(p => { RetrieverTopKValue--; });

            IncreaseRerankerTopKCommand = new RelayCommand(p => { RerankerTopKValue++; });
            DecreaseRerankerTopKCommand = new RelayCommand(p => { RerankerTopKValue--; });

            // Threshold-style doubles move by 0.01. Repeated steps accumulate binary rounding, so
            // a value can sit slightly off an exact hundredth, and the setters compare doubles
            // exactly.
            IncreaseRerankerThresholdCommand = new RelayCommand(p => { RerankerThresholdValue += 0.01; });
            DecreaseRerankerThresholdCommand = new RelayCommand(p => { RerankerThresholdValue -= 0.01; });

            RagRetrievalResetToDefaultsCommand = new RelayCommand(p => RagRetrievalResetToDefaults());


            IncreaseMaxTokenCommand = new RelayCommand(p => { MaxTokenValue++; });
            DecreaseMaxTokenCommand = new RelayCommand(p => { MaxTokenValue--; });

            // Temperature uses the same 0.01 stepping as the thresholds.
            IncreaseTemperatureCommand = new RelayCommand(p => { TemperatureValue += 0.01; });
            DecreaseTemperatureCommand = new RelayCommand(p => { TemperatureValue -= 0.01; });

            LLMResetToDefaultsCommand = new RelayCommand(p => LLMResetToDefaults());


            IncreaseMaxNumReferencesCommand = new RelayCommand(p => { MaxNumReferencesValue++; });
            DecreaseMaxNumReferencesCommand = new RelayCommand(p => { MaxNumReferencesValue--; });

            IncreaseReferenceThresholdCommand = new RelayCommand(p => { ReferenceThresholdValue += 0.01; });
            DecreaseReferenceThresholdCommand = new RelayCommand(p => { ReferenceThresholdValue -= 0.01; });

            IncreaseStreamingBatchSizeCommand = new RelayCommand(p => { StreamingBatchSizeValue++; });
            DecreaseStreamingBatchSizeCommand = new RelayCommand(p => { StreamingBatchSizeValue--; });

            IncreaseInputPromptSafetyThresholdCommand = new RelayCommand(p => { InputPromptSafetyThresholdValue += 0.01; });
            DecreaseInputPromptSafetyThresholdCommand = new RelayCommand(p => { InputPromptSafetyThresholdValue -= 0.01; });

            IncreaseConversationHistoryCommand = new RelayCommand(p => { ConversationHistoryValue++; });
            DecreaseConversationHistoryCommand = new RelayCommand(p => { ConversationHistoryValue--; });

            OtherResetToDefaultsCommand = new RelayCommand(p => OtherResetToDefaults());

            // Cancel goes through ExecuteCancel, which asks for confirmation only when IsDirty is
            // true.
            CancelCommand = new RelayCommand(_ => ExecuteCancel());


            ProfileNames = new ObservableCollection<string>();

            // The async lambda becomes an async void handler, so Execute returns as soon as
            // SaveOrUpdateProfile first awaits.
            SaveProfileCommand = new RelayCommand(async p => await SaveOrUpdateProfile());

            // Enabled only while SelectedProfileName is non-blank.
            DeleteProfileCommand = new RelayCommand(p => DeleteSelectedProfile(), p => !string.IsNullOrWhiteSpace(SelectedProfileName));


            // Runs last and is not awaited, so _allAssistantProfiles is only assigned once the
            // settings load completes.
            LoadAllProfiles();
        }

        /// <summary>
        /// Dispatches by the mode chosen in OnNavigatedTo. Both assistant modes share
        /// SaveAssistantProfile, which tells create from edit internally, and both configuration
        /// modes share SaveParameterProfile.
        /// </summary>
        private async Task SaveOrUpdateProfile()
        {
            switch (_currentMode)
            {
                case PageMode.EditAssistant:
                case PageMode.CreateAssistant:
                    await SaveAssistantProfile();
                    break;
                case PageMode.CreateConfiguration:
                case PageMode.EditConfiguration:
                    SaveParameterProfile();
                    break;
            }
    }

        /// <summary>
        /// Validates, fills the stored or new profile, handles a rename, writes the whole
        /// dictionary, registers a newly created assistant, and returns to the list with the saved
        /// name.
        /// </summary>
        private async Task SaveAssistantProfile()
        {

            // The trimmed name goes through the NewProfileName setter, so the lookups and keys
            // below use it without surrounding spaces.
            NewProfileName = NewProfileName.Trim();

            // Validate the profile name and the model selection
            if (!IsValidNameAndModelSelection())
            {
                return;
            }

            // Looks the profile up by its new name, which the validation allows to be taken only by
            // the profile being edited; any other name starts a new entry.
            var assistantProfile = _allAssistantProfiles.GetValueOrDefault(NewProfileName) ?? new AssistantProfile();
            // An existing profile object is reused, so fields that CopyViewModelToAssistantProfile
            // does not write keep their stored values.
            CopyViewModelToAssistantProfile(assistantProfile);
            // The timestamp is refreshed on every save, whether creating or editing.
            assistantProfile.Date = DateTime.Now;


            // Sync availability status
            if (Assistant != null)
            {
                // Availability is carried over from the edited item; otherwise the profile keeps
                // the IsAvailable value it already had.
                assistantProfile.IsAvailable = Assistant.IsAvailable;
            }

            // If editing and the name has changed, remove the old entry.
            if (_currentMode == PageMode.EditAssistant && _originalProfileName != NewProfileName)
            {
                // Example: editing 'Alpha' and saving as 'Beta' removes 'Alpha' here. If settings
                // name 'Alpha' as the current assistant configuration, that setting is repointed
                // to 'Beta'.
                if (_allAssistantProfiles.ContainsKey(_originalProfileName))
                {
                    _allAssistantProfiles.Remove(_originalProfileName);
                    var curProfileName = await _settingsService.GetCurAssistantConfigAsync();
                    if (curProfileName == _originalProfileName)
                    {
                        await _settingsService.UpdateCurAssistantConfigAsync(NewProfileName);
                    }
                }
            }
            // Inserts the new key or overwrites the existing one; for an unchanged name this is
            // the same object fetched above.
            _allAssistantProfiles[NewProfileName] = assistantProfile;
            // The whole dictionary is written, so the removal and insertion above are stored
            // together.
            _settingsService.SaveAssistantProfiles(_allAssistantProfiles);

            // Only creation registers an item with the assistant service; edits change the stored
            // profile alone.
            if (_currentMode == PageMode.CreateAssistant)
            {
                // The new item starts available and shares the profile's timestamp.
                var assistant = new AIAssistantItem
                {
                    Name = NewProfileName,
                    LLM = LlmSelection,
                    Embedding = EmbeddingSelection,
                    Reranker = RerankerSelection,
                    Date = assistantProfile.Date,
                    IsAvailable = true
                };
                _assistantService.AddAssistant(assistant);
            }

            
            // The list will be refreshed in OnNavigatedTo

            Navigate?.Invoke(typeof(AIAssistantListViewModel), NewProfileName); // Navigate back to the list page, which refreshes the model selector with the saved name
        }


        /// <summary>
        /// Runs all four checks without stopping at the first failure, so every invalid field is
        /// flagged in one pass. It returns true only if none failed.
        /// </summary>
        private bool IsValidNameAndModelSelection()
        {
            IsProfileNameInvalid = false; // Assume valid until a reason to be invalid is found.

            // Validate the new name for create or edit mode.
            var nameToValidate = NewProfileName?.Trim() ?? string.Empty;
            // Blank or all-space names fail as required. The message is reset because an earlier
            // failure may have left a different one.
            if (string.IsNullOrWhiteSpace(nameToValidate))
            {
                ProfileNameErrorMessage = "This field is required";
                IsProfileNameInvalid = true;
            }
            else
            {
                // Check for restricted names first.
                var isEditingDefault = !string.IsNullOrEmpty(_originalProfileName) && _originalProfileName.Equals("Default", StringComparison.OrdinalIgnoreCase);
                // The 'Default' comparison ignores case, so 'default' is reserved too, except when
                // the profile being edited is itself named Default.
                if (nameToValidate.Equals("Default", StringComparison.OrdinalIgnoreCase) && !isEditingDefault)
                {
                    // If it's reserved and you're NOT editing the default profile, it's invalid.
                    ProfileNameErrorMessage = "Cannot use 'Default' as it is a reserved name.";
                    IsProfileNameInvalid = true;
                }
                else if (nameToValidate != _originalProfileName && _allAssistantProfiles.ContainsKey(nameToValidate))
                {
                    // Example: with no original name, typing an existing key fails; editing
                    // 'Alpha' and keeping 'Alpha' passes because it equals the original. That
                    // comparison is exact, while the key lookup uses the dictionary's own
                    // comparer.
                    ProfileNameErrorMessage = "This name is already in use.";
                    IsProfileNameInvalid = true;
                }
            }

            // Each flag is cleared first and set only if the selection is null; an empty string
            // passes this check.
            IsLlmSelectionInvalid = false;
            if (LlmSelection == null)
            {
                IsLlmSelectionInvalid = true;
            }

            IsEmbeddingSelectionInvalid = false;
            if (EmbeddingSelection == null)
            {
                IsEmbeddingSelectionInvalid = true;
            }

            IsRerankerSelectionInvalid = false;
            if (RerankerSelection == null)
            {
                IsRerankerSelectionInvalid = true;
            }

            if (IsProfileNameInvalid || IsLlmSelectionInvalid || IsEmbeddingSelectionInvalid || IsRerankerSelectionInvalid)
                return false;

            return true;
        }






        /// <summary>
        /// Picks the mode from the parameter. An AIAssistantItem means edit assistant, a
        /// ParameterProfileItem means edit configuration, the string 'New Configuration' means
        /// create configuration, and anything else, including null, means create assistant. It then
        /// fills the form, refreshes labels and breadcrumbs, and records the baseline last, so the
        /// loaded values don't count as changes.
        /// </summary>
        public void OnNavigatedTo(object? parameter)
        {
            

            if (parameter is AIAssistantItem assistant)
            {
                _currentMode = PageMode.EditAssistant;
                // When editing, store the original name for validation and deletion logic.

                _originalProfileName = assistant.Name;
                // The original name is recorded before loading, so the NewProfileName setter run
                // inside LoadProfile sees it; e.g. editing a profile named Default can keep that
                // name.
                this.LoadProfile(assistant.Name);
                // LoadProfile sets the name only when the profile is found. This assignment covers
                // a name missing from the dictionary, which leaves the form's earlier values in
                // place.
                this.NewProfileName = assistant.Name;


                Assistant = assistant;
            }
            else if (parameter is ParameterProfileItem profileItem)
            {
                // Recording the original name lets SaveParameterProfile replace this entry and
                // lets an unchanged name pass its duplicate check.
                _currentMode = PageMode.EditConfiguration;
                _originalProfileName = profileItem.Name;
                CopyParameterProfileToViewModel(profileItem.OriginalProfile);
                NewProfileName = profileItem.Name;
            }
            else
            {
                // Any parameter other than the exact string 'New Configuration' creates an
                // assistant; _originalProfileName is not touched on this path.
                _currentMode = parameter as string == "New Configuration" ? PageMode.CreateConfiguration : PageMode.CreateAssistant;

                // ** RESET TO DEFAULTS, DON'T CLEAR **
                this.RagIngestionResetToDefaults();
                // The resets leave NewProfileName and the three model selections unchanged.
                this.RagRetrievalResetToDefaults();
                this.LLMResetToDefaults();
                this.OtherResetToDefaults();
            }

            // UpdateUIProperties must run first because UpdateBreadcrumbs reads Title.
            UpdateUIProperties();
            UpdateBreadcrumbs();


            // At the end, establish the baseline state for change tracking.
            var initialProfile = new AssistantProfile();
            // Serialized through the same copy that CheckForChanges uses, so the two JSON strings
            // match until a field differs. The profile name is not a copied field, so renaming
            // alone does not make the form dirty.
            this.CopyViewModelToAssistantProfile(initialProfile);
            _initialProfileStateJson = JsonSerializer.Serialize(initialProfile);
            // The loading above ran setters before this baseline existed and may have left IsDirty
            // true; this resets it.
            IsDirty = false;
        }

        /// <summary>
        /// Two entries per mode: a link back to the originating list, then the current title with
        /// no command. The assistant link uses NavigateBackCommand and the configuration link calls
        /// NavigateBack directly; neither passes through ExecuteCancel.
        /// </summary>
        private void UpdateBreadcrumbs()
        {
            Breadcrumbs.Clear();


            switch (_currentMode)
            {
                case PageMode.CreateAssistant:
                case PageMode.EditAssistant:

                    Breadcrumbs.Add(new BreadcrumbItem { DisplayName = "AI Assistant List", NavigationCommand = NavigateBackCommand });
                    Breadcrumbs.Add(new BreadcrumbItem { DisplayName = Title });
                    break;
                case PageMode.CreateConfiguration:
                case PageMode.EditConfiguration:
                    Breadcrumbs.Add(new BreadcrumbItem { DisplayName = "Parameter Settings", NavigationCommand = new RelayCommand(_ => NavigateBack()) });
                    Breadcrumbs.Add(new BreadcrumbItem { DisplayName = Title });
                    break;
            }
        }

        /// <summary>
        /// Called from every form setter. It serializes the form the same way as the baseline and
        /// compares the strings, so changing a value and then changing it back clears IsDirty
        /// again.
        /// </summary>
        private void CheckForChanges()
        {
            var currentProfile = new AssistantProfile();
            CopyViewModelToAssistantProfile(currentProfile);
            var currentStateJson = JsonSerializer.Serialize(currentProfile);

            IsDirty = _initialProfileStateJson != currentStateJson;
        }

        /// <summary>
        /// The create and edit assistant cases differ only in Title, BreadcrumbText and
        /// PrimaryButtonText.
        /// </summary>
        private void UpdateUIProperties()
        {
            switch (_currentMode)
            {
                case PageMode.CreateAssistant:
                    Title = "New Assistant";
                    BreadcrumbText = "New Assistant";
                    ParametersTitle = "Basic Settings";
                    PrimaryButtonText = "Create";
                    IsAssistantSettingsVisible = true;
                    IsConfigurationNameVisible = false;
                    IsCancelButtonVisible = true;
                    IsLoadFromConfigButtonVisible = true;
                    break;
                case PageMode.EditAssistant:
                    Title = "Edit Assistant";
                    BreadcrumbText = "Edit Assistant";
                    ParametersTitle = "Basic Settings";
                    PrimaryButtonText = "Save";
                    IsAssistantSettingsVisible = true;
                    IsConfigurationNameVisible = false;
                    IsCancelButtonVisible = true;
                    IsLoadFromConfigButtonVisible = true;
                    break;
                case PageMode.CreateConfiguration:
                case PageMode.EditConfiguration:
                    Title = _currentMode == PageMode.CreateConfiguration ? "New Configuration" : "Edit Configuration";
                    BreadcrumbText = Title;
                    ParametersTitle = "Basic Settings";
                    PrimaryButtonText = _currentMode == PageMode.CreateConfiguration ? "Create" : "Save";
                    IsAssistantSettingsVisible = false;
                    IsConfigurationNameVisible = true;
                    IsCancelButtonVisible = true;
                    IsLoadFromConfigButtonVisible = false;
                    break;
            }

            // These properties have plain private setters, so the view only learns the new values
            // from these explicit notifications.
            OnPropertyChanged(nameof(Title));
            OnPropertyChanged(nameof(BreadcrumbText));
            OnPropertyChanged(nameof(ParametersTitle));
            OnPropertyChanged(nameof(PrimaryButtonText));
            OnPropertyChanged(nameof(IsAssistantSettingsVisible));
            OnPropertyChanged(nameof(IsConfigurationNameVisible));
            OnPropertyChanged(nameof(IsCancelButtonVisible));
            OnPropertyChanged(nameof(IsLoadFromConfigButtonVisible));
        }







        /// <summary>
        /// Defaults used by RagIngestionResetToDefaults; a false chunk strategy stands for index 0
        /// of ChunkStrategyModes.
        /// </summary>
        private const bool DefaultChunkStrategy = false;
        private const int DefaultChunkSize = 120;
        private const bool DefaultAdvancedParsing = false;

        public ObservableCollection<string> ChunkStrategyModes { get; }

        private bool _chunkStrategySelectedMode;
        /// <summary>
        /// False and true stand for ChunkStrategyModes[0] and [1]. This setter relies on
        /// SetProperty's result while the others compare by hand; both run CheckForChanges only on
        /// an actual change.
        /// </summary>
        public bool ChunkStrategySelectedMode
        {
            get => _chunkStrategySelectedMode;
            set
            {
                if (SetProperty(ref _chunkStrategySelectedMode, value)) { CheckForChanges(); }
            }
        }

        /// <summary>
        /// Like every numeric field below, the setter skips notification and the dirty check when
        /// the value is unchanged, and it applies no range.
        /// </summary>
        private int _chunkSizeValue;
        public int ChunkSizeValue
        {
            get => _chunkSizeValue;
            set
            {
                if (_chunkSizeValue != value)
                {
                    _chunkSizeValue = value;
                    OnPropertyChanged(nameof(ChunkSizeValue));
                    CheckForChanges();
                }
            }
        }

        private bool _isAdvancedParsing;
        public bool IsAdvancedParsing
        {
            get => _isAdvancedParsing;
            set
            {
                if (_isAdvancedParsing != value)
                {
                    _isAdvancedParsing = value;
                    OnPropertyChanged(nameof(IsAdvancedParsing));
                    CheckForChanges();
                }
            }
        }




        // your RagIngestion commands
        public ICommand IncreaseChunkSizeCommand { get; }
        public ICommand DecreaseChunkSizeCommand { get; }

        public ICommand RagIngestionResetToDefaultsCommand { get; }



        /// <summary>
        /// SaveParameterProfile writes false as 'Hybrid' and true as 'Knowledge Base Only'.
        /// </summary>
        private const bool DefaultKnowledgeBaseUsage = false;
        private bool _knowledgeBaseUsageSelectedMode;
        public bool KnowledgeBaseUsageSelectedMode
        {
            get => _knowledgeBaseUsageSelectedMode;
            set
            {
                if (_knowledgeBaseUsageSelectedMode != value)
                {
                    _knowledgeBaseUsageSelectedMode = value;
                    OnPropertyChanged(nameof(KnowledgeBaseUsageSelectedMode));
                    CheckForChanges();
                }
            }
        }

        /// <summary>
        /// Retrieval defaults restored by RagRetrievalResetToDefaults.
        /// </summary>
        private const int DefaultRetrieverTopK = 15;
        private int _retrieverTopKValue;
        public int RetrieverTopKValue
        {
            get => _retrieverTopKValue;
            set
            {
                if (_retrieverTopKValue != value)
                {
                    _retrieverTopKValue = value;
                    OnPropertyChanged(nameof(RetrieverTopKValue));
                    CheckForChanges();
                }
            }
        }
        private const int DefaultRerankerTopK = 4;
        private int _rerankerTopKValue;
        public int RerankerTopKValue
        {
            get => _rerankerTopKValue;
            set
            {
                if (_rerankerTopKValue != value)
                {
                    _rerankerTopKValue = value;
                    OnPropertyChanged(nameof(RerankerTopKValue));
                    CheckForChanges();
                }
            }
        }

        /// <summary>
        /// Evaluates to 0.0; the cast makes the division floating-point rather than integer.
        /// </summary>
        private const double DefaultRerankerThreshold = (double)0 / 100;
        private double _rerankerThresholdValue;
        public double RerankerThresholdValue
        {
            get => _rerankerThresholdValue;
            set
            {
                if (_rerankerThresholdValue != value)
                {
                    _rerankerThresholdValue = value;
                    OnPropertyChanged(nameof(RerankerThresholdValue));
                    CheckForChanges();
                }
            }
        }



        /// <summary>
        /// Restored by RagRetrievalResetToDefaults; the \r\n sequences keep the line breaks in the
        /// prompt text.
        /// </summary>
        private const string DefaultSystemPrompt = "Using the information contained in the context, give a comprehensive answer to the question.\r\nPlease provide answer with full sentence, and don't end a sentence with colon.\r\nIf the context is not relevant, please answer the question by using your own knowledge about the topic.";
        private string _systemPromptText;
        public string SystemPromptText
        {
            get => _systemPromptText;
            set
            {
                if (_systemPromptText != value)
                {
                    _systemPromptText = value;
                    OnPropertyChanged(nameof(SystemPromptText));
                    CheckForChanges();
                }
            }
        }

        /// <summary>
        /// SaveParameterProfile does not store this flag; only assistant profiles carry it.
        /// </summary>
        private const bool DefaultQueryRewriting = false;
        private bool _queryRewritingSelectedMode;
        public bool QueryRewritingSelectedMode
        {
            get => _queryRewritingSelectedMode;
            set
            {
                if (_queryRewritingSelectedMode != value)
                {
                    _queryRewritingSelectedMode = value;
                    OnPropertyChanged(nameof(QueryRewritingSelectedMode));
                    CheckForChanges();
                }
            }
        }

        // your RagRetrieval commands
        public ICommand IncreaseRetrieverTopKCommand { get; }
        public ICommand DecreaseRetrieverTopKCommand { get; }

        public ICommand IncreaseRerankerTopKCommand { get; }
        public ICommand DecreaseRerankerTopKCommand { get; }

        public ICommand IncreaseRerankerThresholdCommand { get; }
        public ICommand DecreaseRerankerThresholdCommand { get; }

        public ICommand RagRetrievalResetToDefaultsCommand { get; }






        /// <summary>
        /// LLM defaults restored by LLMResetToDefaults; DefaultTemperature evaluates to 0.0 the
        /// same way as the reranker threshold.
        /// </summary>
        private const int DefaultMaxToken = 1024;
        private int _maxTokenValue;
        public int MaxTokenValue
        {
            get => _maxTokenValue;
            set
            {
                if (_maxTokenValue != value)
                {
                    _maxTokenValue = value;
                    OnPropertyChanged(nameof(MaxTokenValue));
                    CheckForChanges();
                }
            }
        }

        private const double DefaultTemperature = (double)0 / 100;
        private double _temperatureValue;
        public double TemperatureValue
        {
            get => _temperatureValue;
            set
            {
                if (_temperatureValue != value)
                {
                    _temperatureValue = value;
                    OnPropertyChanged(nameof(TemperatureValue));
                    CheckForChanges();
                }
            }
        }

        // your LLM commands
        public ICommand IncreaseMaxTokenCommand { get; }
        public ICommand DecreaseMaxTokenCommand { get; }

        public ICommand IncreaseTemperatureCommand { get; }
        public ICommand DecreaseTemperatureCommand { get; }

        public ICommand LLMResetToDefaultsCommand { get; }



        /// <summary>
        /// Defaults restored by OtherResetToDefaults. The thresholds are fractions stepped by 0.01,
        /// e.g. 0.75 becomes 0.76 after one increase.
        /// </summary>
        private const bool DefaultCollectMetrics = false;
        private const bool DefaultUseAllFiles = false;
        private const int DefaultMaxNumReferences = 2;
        private const double DefaultReferenceThreshold = 0.10; // 10%
        private const int DefaultStreamingBatchSize = 1;
        private const double DefaultInputPromptSafetyThreshold = 0.75; // 75%
        private const int DefaultConversationHistory = 0;

        private bool _isCollectMetricsEnabled;
        public bool IsCollectMetricsEnabled
        {
            get => _isCollectMetricsEnabled;
            set
            {
                if (_isCollectMetricsEnabled != value)
                {
                    _isCollectMetricsEnabled = value;
                    OnPropertyChanged(nameof(IsCollectMetricsEnabled));
                    CheckForChanges();
                }
            }
        }

        private bool _isUseAllFiles;
        /// <summary>
        /// Kept only in assistant profiles; SaveParameterProfile does not write it.
        /// </summary>
        public bool IsUseAllFiles
        {
            get => _isUseAllFiles;
            set
            {
                if (_isUseAllFiles != value)
                {
                    _isUseAllFiles = value;
                    OnPropertyChanged(nameof(IsUseAllFiles));
                    CheckForChanges();
                }
            }
        }

        private int _maxNumReferencesValue;
        public int MaxNumReferencesValue
        {
            get => _maxNumReferencesValue;
            set
            {
                if (_maxNumReferencesValue != value)
                {
                    _maxNumReferencesValue = value;
                    OnPropertyChanged(nameof(MaxNumReferencesValue));
                    CheckForChanges();
                }
            }
        }

        private double _referenceThresholdValue;
        public double ReferenceThresholdValue
        {
            get => _referenceThresholdValue;
            set
            {
                if (_referenceThresholdValue != value)
                {
                    _referenceThresholdValue = value;
                    OnPropertyChanged(nameof(ReferenceThresholdValue));
                    CheckForChanges();
                }
            }
        }

        private int _streamingBatchSizeValue;
        public int StreamingBatchSizeValue
        {
            get => _streamingBatchSizeValue;
            set
            {
                if (_streamingBatchSizeValue != value)
                {
                    _streamingBatchSizeValue = value;
                    OnPropertyChanged(nameof(StreamingBatchSizeValue));
                    CheckForChanges();
                }
            }
        }

        private double _inputPromptSafetyThresholdValue;
        public double InputPromptSafetyThresholdValue
        {
            get => _inputPromptSafetyThresholdValue;
            set
            {
                if (_inputPromptSafetyThresholdValue != value)
                {
                    _inputPromptSafetyThresholdValue = value;
                    OnPropertyChanged(nameof(InputPromptSafetyThresholdValue));
                    CheckForChanges();
                }
            }
        }

        private int _conversationHistoryValue;
        /// <summary>
        /// Kept only in assistant profiles; SaveParameterProfile does not write it.
        /// </summary>
        public int ConversationHistoryValue
        {
            get => _conversationHistoryValue;
            set
            {
                if (_conversationHistoryValue != value)
                {
                    _conversationHistoryValue = value;
                    OnPropertyChanged(nameof(ConversationHistoryValue));
                    CheckForChanges();
                }
            }
        }

        // your Other Features commands
        public ICommand IncreaseMaxNumReferencesCommand { get; }
        public ICommand DecreaseMaxNumReferencesCommand { get; }

        public ICommand IncreaseReferenceThresholdCommand { get; }
        public ICommand DecreaseReferenceThresholdCommand { get; }

        public ICommand IncreaseStreamingBatchSizeCommand { get; }
        public ICommand DecreaseStreamingBatchSizeCommand { get; }

        public ICommand IncreaseInputPromptSafetyThresholdCommand { get; }
        public ICommand DecreaseInputPromptSafetyThresholdCommand { get; }

        public ICommand IncreaseConversationHistoryCommand { get; }
        public ICommand DecreaseConversationHistoryCommand { get; }

        public ICommand OtherResetToDefaultsCommand { get; }














        public ICommand SaveProfileCommand { get; }
        public ICommand DeleteProfileCommand { get; }
        public ICommand CancelCommand { get; }

        /// <summary>
        /// Serves the assistant dictionary, the current-assistant setting, the parameter profiles
        /// and the load-configuration dialog.
        /// </summary>
        private readonly SettingsService _settingsService;

        /// <summary>
        /// Mirrors the keys of _allAssistantProfiles; LoadAllProfiles clears and refills it.
        /// </summary>
        public ObservableCollection<string> ProfileNames { get; }

        private string _selectedProfileName;

        /// <summary>
        /// Choosing a name loads that stored profile into the form, which also sets NewProfileName
        /// to it.
        /// </summary>
        public string SelectedProfileName
        {
            get => _selectedProfileName;
            set
            {
                if (_selectedProfileName != value)
                {
                    _selectedProfileName = value;
                    OnPropertyChanged(nameof(SelectedProfileName));
                    LoadProfile(_selectedProfileName);
                }
            }
        }

        /// <summary>
        /// Starts as 'My New Profile'; the create navigation does not reset it.
        /// </summary>
        private string _newProfileName = "My New Profile";
        public string NewProfileName
        {
            get => _newProfileName;
            set
            {
                // Trimmed only for the reserved-name check; the stored value keeps any spaces as
                // typed.
                var newName = value?.Trim() ?? string.Empty;

                // Check if the new name is the reserved "Default" AND we are not currently editing the default profile.
                var isEditingDefault = !string.IsNullOrEmpty(_originalProfileName) && _originalProfileName.Equals("Default", StringComparison.OrdinalIgnoreCase);
                // Applies only once an original name exists, i.e. when editing a profile other
                // than Default. During creation 'Default' is accepted here and caught by
                // IsValidNameAndModelSelection on save.
                if (newName.Equals("Default", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrEmpty(_originalProfileName) && !isEditingDefault)
                {
                    ProfileNameErrorMessage = "Cannot use 'Default' as it is a reserved name.";
                    IsProfileNameInvalid = true;
                    // The field keeps its old value, and raising the event makes the bound control
                    // read that old value back.
                    OnPropertyChanged(nameof(NewProfileName)); // Notify UI of the attempted change
                    return;
                }
                else
                {
                    // Any accepted value clears an earlier error, including 'already in use',
                    // until the next validation.
                    IsProfileNameInvalid = false;
                    ProfileNameErrorMessage = "This field is required"; // Reset to default error message
                }

                // Compares the raw value, so 'Alpha ' and 'Alpha' count as different.
                if (_newProfileName != value)
                {
                    _newProfileName = value;
                    OnPropertyChanged(nameof(NewProfileName));
                    CheckForChanges();
                }
            }
        }

        /// <summary>
        /// Filled by LoadComboBoxOptions. The setters raise no notification, so replacing a
        /// collection later would not be announced to the view.
        /// </summary>
        public ObservableCollection<string> LlmOptions { get; private set; }
        public ObservableCollection<string> EmbeddingOptions { get; private set; }
        public ObservableCollection<string> RerankerOptions { get; private set; }

        private string _llmSelection;
        private string _embeddingSelection;
        private string _rerankerSelection;

        /// <summary>
        /// Each selection holds a model FullName from the matching options list; null means no
        /// choice and fails validation.
        /// </summary>
        public string LlmSelection
        {
            get => _llmSelection;
            set
            {
                if (_llmSelection != value)
                {
                    _llmSelection = value;
                    IsLlmSelectionInvalid = false;   // <-- reset here
                    OnPropertyChanged(nameof(LlmSelection));
                    CheckForChanges();
                }
            }
        }

        public string EmbeddingSelection
        {
            get => _embeddingSelection;
            set
            {
                if (_embeddingSelection != value)
                {
                    _embeddingSelection = value;
                    
                    OnPropertyChanged(nameof(EmbeddingSelection));
                    CheckForChanges();

                }
            }
        }

        public string RerankerSelection
        {
            get => _rerankerSelection;
            set
            {
                if (_rerankerSelection != value)
                {
                    _rerankerSelection = value;
                    OnPropertyChanged(nameof(RerankerSelection));
                    CheckForChanges();

                }
            }
        }

        /// <summary>
        /// Keeps only models whose status is Available and splits them by ModelInfo.ModelType into
        /// chat, embedding and ranker lists of FullName strings. Models of any other type appear in
        /// none of the lists.
        /// </summary>
        private void LoadComboBoxOptions()
        {

            // ToList runs the service query once, so the three filters below share one snapshot.
            var allModels = _modelService.GetAllModels()
            .Where(m => m.Status == ModelStatus.Available)
            .ToList();

            var llmModels = allModels
            .Where(m => m.ModelInfo.ModelType == "chat_model")
            .Select(m => m.ModelInfo.FullName);
            LlmOptions = new ObservableCollection<string>(llmModels);

            var embeddingModels = allModels
            .Where(m => m.ModelInfo.ModelType == "embedding_model")
            .Select(m => m.ModelInfo.FullName);
            EmbeddingOptions = new ObservableCollection<string>(embeddingModels);

            var rerankerModels = allModels
            .Where(m => m.ModelInfo.ModelType == "ranker_model")
            .Select(m => m.ModelInfo.FullName);
            RerankerOptions = new ObservableCollection<string>(rerankerModels);
        }

        /// <summary>
        /// Async void: callers, including the constructor and DeleteSelectedProfile, continue
        /// before the dictionary and ProfileNames are refreshed.
        /// </summary>
        private async void LoadAllProfiles()
        {
            // Replaces the dictionary instance with what settings hold, so later edits work on
            // this new object.
            _allAssistantProfiles = await _settingsService.LoadAssistantJson();
            ProfileNames.Clear();
            foreach (var name in _allAssistantProfiles.Keys)
            {
                ProfileNames.Add(name);
            }
        }


        /// <summary>
        /// Copies a stored assistant profile into the form and sets NewProfileName; null, empty or
        /// unknown names change nothing.
        /// </summary>
        private void LoadProfile(string profileName)
        {
            if (string.IsNullOrEmpty(profileName)) return;

            if (_allAssistantProfiles.TryGetValue(profileName, out var profileToLoad))
            {
                CopyProfileToViewModel(profileToLoad);
            }
            else
            {
                return;
            }

            // Update NewProfileName to match the loaded profile name
            NewProfileName = profileName;
        }


        /// <summary>
        /// Removes the selected assistant profile and saves. In the configuration modes nothing is
        /// removed, but the profile list is still reloaded.
        /// </summary>
        private void DeleteSelectedProfile()
        {
            if (string.IsNullOrEmpty(SelectedProfileName)) return;

            switch (_currentMode)
            {
                case PageMode.EditAssistant:
                case PageMode.CreateAssistant:
                    // Remove from the new dictionary
                    if (!_allAssistantProfiles.ContainsKey(SelectedProfileName))
                    {
                        return;
                    }
                    _allAssistantProfiles.Remove(SelectedProfileName);
                    _settingsService.SaveAssistantProfiles(_allAssistantProfiles); // Save the new combined file
                    break;
            }

            // Refresh the list of names
            LoadAllProfiles();
        }


        /// <summary>
        /// Each assignment goes through its setter, so every copied field that changes raises
        /// PropertyChanged and reruns CheckForChanges.
        /// </summary>
        private void CopyProfileToViewModel(AssistantProfile profile)
        {
            ChunkStrategySelectedMode = profile.ChunkStrategySelectedMode;
            ChunkSizeValue = profile.ChunkSizeValue;
            IsAdvancedParsing = profile.IsAdvancedParsing;

            // --- RAG Retrieval ---
            KnowledgeBaseUsageSelectedMode = profile.KnowledgeBaseUsageSelectedMode;
            RetrieverTopKValue = profile.RetrieverTopKValue;
            RerankerTopKValue = profile.RerankerTopKValue;
            RerankerThresholdValue = profile.RerankerThresholdValue;
            SystemPromptText = profile.SystemPromptText;
            QueryRewritingSelectedMode = profile.QueryRewritingSelectedMode;

            // --- LLM ---
            MaxTokenValue = profile.MaxTokenValue;
            TemperatureValue = profile.TemperatureValue;

            // --- Other Features ---
            IsCollectMetricsEnabled = profile.IsCollectMetricsEnabled;
            IsUseAllFiles = profile.IsUseAllFiles;
            MaxNumReferencesValue = profile.MaxNumReferencesValue;
            ReferenceThresholdValue = profile.ReferenceThresholdValue;
            StreamingBatchSizeValue = profile.StreamingBatchSizeValue;
            InputPromptSafetyThresholdValue = profile.InputPromptSafetyThresholdValue;
            ConversationHistoryValue = profile.ConversationHistoryValue;

            // --- Models ---
            LlmSelection = profile.LlmSelection;
            EmbeddingSelection = profile.EmbeddingSelection;
            RerankerSelection = profile.RerankerSelection;
        }

        /// <summary>
        /// The inverse of CopyProfileToViewModel over the same fields. CheckForChanges and the
        /// baseline rely on this list, so a new form field must be added here to be saved and
        /// tracked.
        /// </summary>
        private void CopyViewModelToAssistantProfile(AssistantProfile assistantProfile)
        {
            assistantProfile.ChunkStrategySelectedMode = ChunkStrategySelectedMode;
            assistantProfile.ChunkSizeValue = ChunkSizeValue;
            assistantProfile.IsAdvancedParsing = IsAdvancedParsing;

            // --- RAG Retrieval ---
            assistantProfile.KnowledgeBaseUsageSelectedMode = KnowledgeBaseUsageSelectedMode;
            assistantProfile.RetrieverTopKValue = RetrieverTopKValue;
            assistantProfile.RerankerTopKValue = RerankerTopKValue;
            assistantProfile.RerankerThresholdValue = RerankerThresholdValue;
            assistantProfile.SystemPromptText = SystemPromptText;
            assistantProfile.QueryRewritingSelectedMode = QueryRewritingSelectedMode;

            // --- LLM ---
            assistantProfile.MaxTokenValue = MaxTokenValue;
            assistantProfile.TemperatureValue = TemperatureValue;

            // --- Other Features ---
            assistantProfile.IsCollectMetricsEnabled = IsCollectMetricsEnabled;
            assistantProfile.IsUseAllFiles = IsUseAllFiles;
            assistantProfile.MaxNumReferencesValue = MaxNumReferencesValue;
            assistantProfile.ReferenceThresholdValue = ReferenceThresholdValue;
            assistantProfile.StreamingBatchSizeValue = StreamingBatchSizeValue;
            assistantProfile.InputPromptSafetyThresholdValue = InputPromptSafetyThresholdValue;
            assistantProfile.ConversationHistoryValue = ConversationHistoryValue;

            // --- Models ---
            assistantProfile.LlmSelection = LlmSelection;
            assistantProfile.EmbeddingSelection = EmbeddingSelection;
            assistantProfile.RerankerSelection = RerankerSelection;
        }

        /// <summary>
        /// The confirmation callback receives whether the user confirmed. The overlay is hidden
        /// either way, and navigation happens only on true.
        /// </summary>
        private void ExecuteCancel()
        {
            if (IsDirty)
            {
                CancelCheckVM = new CancelCheckView((confirmed) =>
                {
                    // This action is the callback.
                    // First, always hide yourself.
                    IsCancelCheckVisible = false;

                    // Then, if the result is true, navigate back.
                    if (confirmed)
                    {
                        NavigateBack();
                    }
                });
                IsCancelCheckVisible = true;
            }
            else
            {
                NavigateBack();
            }
        }

        /// <summary>
        /// Configuration modes return to the parameter list and all others to the assistant list,
        /// always with a null parameter.
        /// </summary>
        private void NavigateBack()
        {
            
            var isConfiguration = _currentMode is PageMode.CreateConfiguration or PageMode.EditConfiguration;
            Navigate?.Invoke(isConfiguration ? typeof(ParametersConfigViewModel) : typeof(AIAssistantListViewModel), null); // Navigate back
        }





        /// <summary>
        /// A parameter profile has no model selections, query rewriting, use-all-files or
        /// conversation history: those keep their values.
        /// </summary>
        private void CopyParameterProfileToViewModel(ParameterProfile profile)
        {
            // Only an exact match with 'Use Semantic Splitter' gives true; 'Set Chunk Size' or any
            // unknown text gives false.
            ChunkStrategySelectedMode = profile.ChunkStrategySelectedMode == ChunkStrategyModes[1];
            // If the stored values are fractional, the (int) casts truncate toward zero, e.g. 15.9
            // becomes 15.
            ChunkSizeValue = (int)profile.ChunkSizeValue;
            IsAdvancedParsing = profile.IsAdvancedParsing;
            // Only the exact 'Knowledge Base Only' text turns this on; 'Hybrid' or anything else
            // leaves it off.
            KnowledgeBaseUsageSelectedMode = profile.KnowledgeBaseUsageSelectedMode == KnowledgeBaseOnlyMode;
            RetrieverTopKValue = (int)profile.RetrieverTopKValue;
            RerankerTopKValue = (int)profile.RerankerTopKValue;
            RerankerThresholdValue = profile.RerankerThresholdValue;
            SystemPromptText = profile.SystemPromptText;
            MaxTokenValue = (int)profile.MaxTokenValue;
            TemperatureValue = profile.TemperatureValue;
            IsCollectMetricsEnabled = profile.IsCollectMetricsEnabled;
            MaxNumReferencesValue = (int)profile.MaxNumReferencesValue;
            ReferenceThresholdValue = profile.ReferenceThresholdValue;
            StreamingBatchSizeValue = (int)profile.StreamingBatchSizeValue;
            InputPromptSafetyThresholdValue = profile.InputPromptSafetyThresholdValue;
        }

        /// <summary>
        /// Shared by the load mapping above and the save mapping below, so the two stay in step.
        /// </summary>
        private const string KnowledgeBaseOnlyMode = "Knowledge Base Only";

        /// <summary>
        /// Writes the form as a parameter profile (replacing the edited one), then goes back to the list.
        /// </summary>
        private void SaveParameterProfile()
        {
            // Only a blank name is rejected here; unlike the assistant path, there is no reserved
            // 'Default' check.
            NewProfileName = NewProfileName.Trim();
            IsProfileNameInvalid = string.IsNullOrWhiteSpace(NewProfileName);
            if (IsProfileNameInvalid) return;

            // Reads a fresh copy of the parameter profiles from settings on each save rather than
            // keeping one in memory.
            var profiles = _settingsService.LoadParameterProfiles();
            // Example: editing 'Fast' and renaming it to 'Slow' fails if 'Slow' exists; keeping
            // 'Fast' passes because it equals the original name.
            if (NewProfileName != _originalProfileName && profiles.ContainsKey(NewProfileName))
            {
                ProfileNameErrorMessage = "This name is already in use.";
                IsProfileNameInvalid = true;
                return;
            }
            // Removing the original key before writing makes a rename replace the entry; with an
            // unchanged name the entry is removed and added back.
            if (_currentMode == PageMode.EditConfiguration) profiles.Remove(_originalProfileName);
            // The bools become stored strings: the chunk strategy through its ChunkStrategyModes
            // index, and knowledge-base usage as 'Knowledge Base Only' or 'Hybrid'.
            profiles[NewProfileName] = new ParameterProfile
            {
                ChunkStrategySelectedMode = ChunkStrategyModes[ChunkStrategySelectedMode ? 1 : 0],
                ChunkSizeValue = ChunkSizeValue,
                IsAdvancedParsing = IsAdvancedParsing,
                KnowledgeBaseUsageSelectedMode = KnowledgeBaseUsageSelectedMode ? KnowledgeBaseOnlyMode : "Hybrid",
                RetrieverTopKValue = RetrieverTopKValue,
                RerankerTopKValue = RerankerTopKValue,
                RerankerThresholdValue = RerankerThresholdValue,
                SystemPromptText = SystemPromptText,
                MaxTokenValue = MaxTokenValue,
                TemperatureValue = TemperatureValue,
                IsCollectMetricsEnabled = IsCollectMetricsEnabled,
                MaxNumReferencesValue = MaxNumReferencesValue,
                ReferenceThresholdValue = ReferenceThresholdValue,
                StreamingBatchSizeValue = StreamingBatchSizeValue,
                InputPromptSafetyThresholdValue = InputPromptSafetyThresholdValue,
                Date = DateTime.Now
            };
            // The whole set is written before navigating back to the parameter list.
            _settingsService.SaveParameterProfiles(profiles);
            NavigateBack();
        }

        /// <summary>
        /// Each reset assigns through the setters, so fields already at their default raise nothing
        /// and changed ones rerun the dirty check.
        /// </summary>
        private void RagIngestionResetToDefaults()
        {
            ChunkStrategySelectedMode = DefaultChunkStrategy;
            ChunkSizeValue = DefaultChunkSize;
            IsAdvancedParsing = DefaultAdvancedParsing;
        }


        /// <summary>
        /// Also restores the default system prompt and turns query rewriting off.
        /// </summary>
        private void RagRetrievalResetToDefaults()
        {
            KnowledgeBaseUsageSelectedMode = DefaultKnowledgeBaseUsage;
            RetrieverTopKValue = DefaultRetrieverTopK;
            RerankerTopKValue = DefaultRerankerTopK;
            RerankerThresholdValue = DefaultRerankerThreshold;
            SystemPromptText = DefaultSystemPrompt;
            QueryRewritingSelectedMode = DefaultQueryRewriting;
        }
        private void LLMResetToDefaults()
        {
            MaxTokenValue = DefaultMaxToken;
            TemperatureValue = DefaultTemperature;
        }



        /// <summary>
        /// Unlike the other resets, this one also raises PropertyChanged for all seven fields after
        /// assigning. The view therefore refreshes even fields that were already at their default,
        /// whose setters stayed silent.
        /// </summary>
        private void OtherResetToDefaults()
        {
            IsCollectMetricsEnabled = DefaultCollectMetrics;
            IsUseAllFiles = DefaultUseAllFiles;
            MaxNumReferencesValue = DefaultMaxNumReferences;
            ReferenceThresholdValue = DefaultReferenceThreshold;
            StreamingBatchSizeValue = DefaultStreamingBatchSize;
            InputPromptSafetyThresholdValue = DefaultInputPromptSafetyThreshold;
            ConversationHistoryValue = DefaultConversationHistory;

            // Manually raise PropertyChanged for all properties in this block
            OnPropertyChanged(nameof(IsCollectMetricsEnabled));
            OnPropertyChanged(nameof(IsUseAllFiles));
            OnPropertyChanged(nameof(MaxNumReferencesValue));
            OnPropertyChanged(nameof(ReferenceThresholdValue));
            OnPropertyChanged(nameof(StreamingBatchSizeValue));
            OnPropertyChanged(nameof(InputPromptSafetyThresholdValue));
            OnPropertyChanged(nameof(ConversationHistoryValue));
        }
    }
}
