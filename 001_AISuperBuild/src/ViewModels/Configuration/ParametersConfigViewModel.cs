using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;
using AISuperBuild.Commands;
using AISuperBuild.Models;
using AISuperBuild.Services.Configuration;

namespace AISuperBuild.ViewModels.Configuration
{
    /// <summary>
    /// ViewModel for the UserControl that lists and manages existing parameter settings configurations.
    /// </summary>
    public class ParametersConfigViewModel : BaseViewModel, INavigationAware, INavigationEvents
    {
        private readonly SettingsService _settingsService;
        private bool _isDeleteCheckVisible;
        private DeleteCheckViewModel _deleteCheckVM;
        /// <summary>
        /// This starts as false rather than null, so the header checkbox begins unchecked instead
        /// of indeterminate.
        /// </summary>
        private bool? _isAllSelected= false;

        // The Navigate action is injected by the host
        public required Action<Type, object> Navigate { get; set; }


        /// <summary>
        /// A collection of all loaded parameter configuration profiles, displayed in the main list (DataGrid).
        /// </summary>
        public ObservableCollection<ParameterProfileItem> Profiles { get; } = new ObservableCollection<ParameterProfileItem>();

        /// <summary>
        /// Gets or sets whether all items in the list are currently selected.
        /// </summary>
        public bool? IsAllSelected
        {
            get => _isAllSelected;
            set
            {
                // A null value is the indeterminate header state, and it leaves each row's
                // selection untouched; only true or false is pushed down to every row. Rows
                // changing on their own never update this property.
                if (SetProperty(ref _isAllSelected, value) && value.HasValue)
                {
                    // Find all items and set their IsSelected property to match the header checkbox state
                    foreach (var item in Profiles)
                    {
                        item.IsSelected = value.Value;
                    }
                }
            }
        }

        /// <summary>
        /// Gets a string indicating the total number of parameter configuration profiles.
        /// </summary>
        public string ProfileCount => $"Total {Profiles.Count} items";

        /// <summary>
        /// Command to navigate back to the Assistant List view.
        /// </summary>
        public ICommand NavigateBackCommand { get; }

        /// <summary>
        /// Command to navigate to the New Configuration view.
        /// </summary>
        public ICommand CreateNewConfigurationCommand { get; }

        /// <summary>
        /// Command to navigate to the Edit Configuration view for a specific profile item.
        /// </summary>
        public ICommand EditCommand { get; }

        /// <summary>
        /// Command to initiate the deletion process for a specific profile item.
        /// </summary>
        public ICommand DeleteCommand { get; }

        //Variable to control visibility of the delete confirmation dialog.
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

        public ParametersConfigViewModel(SettingsService settingsService)
        {
            _settingsService = settingsService;

            NavigateBackCommand = new RelayCommand(_ => Navigate?.Invoke(typeof(AIAssistantListViewModel), null));
            // The string parameter tells the target view to start a blank profile, while the edit
            // command passes a ParameterProfileItem; the target view relies on the parameter type
            // to tell the two modes apart.
            CreateNewConfigurationCommand = new RelayCommand(_ => Navigate?.Invoke(typeof(NewAssistantViewModel), "New Configuration"));
            EditCommand = new RelayCommand(item =>
            {
                if (item is ParameterProfileItem profileItem)
                {
                    Navigate?.Invoke(typeof(NewAssistantViewModel), profileItem);
                }
            });
            DeleteCommand = new RelayCommand(item =>
             {
                 if (item is ParameterProfileItem profileItem)
                 {
                     // A new confirmation view model is created for each request, and the callback
                     // captures this item, so the answer always applies to the row that was
                     // clicked.
                     DeleteCheckVM = new DeleteCheckViewModel(profileItem.Name, shouldDelete =>
                     {
                         // The dialog is hidden on both answers before any deletion runs, so a
                         // failure in ExecuteDelete still leaves the prompt closed.
                         IsDeleteCheckVisible = false;
                         if (shouldDelete)
                         {
                             ExecuteDelete(profileItem);
                         }
                     });

                     IsDeleteCheckVisible = true;
                 }
             });
        }

        /// <summary>
        /// Executes the deletion of a parameter profile item from the list and settings.
        /// </summary>
        /// <param name="profileItemToDelete">The ParameterProfileItem to delete.</param>
        private void ExecuteDelete(ParameterProfileItem profileItemToDelete)
        {
            // Remove from visual representation (ObservableCollection)
            Profiles.Remove(profileItemToDelete);

            // Get current settings, remove the specific profile, and save back
            var allProfiles = _settingsService.LoadParameterProfiles();
            // Profiles missing from storage, such as the built-in demonstration entry, skip the
            // removal, but the unchanged set is still saved again.
            if (allProfiles.ContainsKey(profileItemToDelete.Name))
            {
                allProfiles.Remove(profileItemToDelete.Name);
            }
            _settingsService.SaveParameterProfiles(allProfiles);

            OnPropertyChanged(nameof(ProfileCount));
        }

        /// <summary>
        /// Implemented from INavigationEvents interface. Called by the host container when navigation to this view is complete.
        /// Used here to load the configuration profiles.
        /// </summary>
        /// <param name="parameter">The navigation parameter (not used in this case).</param>
        public void OnNavigatedTo(object parameter)
        {
            // The list is rebuilt on every arrival at this view, which picks up profiles saved or
            // deleted on other screens.
            LoadProfiles();
        }

        /// <summary>
        /// Loads the existing parameter configuration profiles from the settings service and adds them to the observable collection for display.
        /// </summary>
        private void LoadProfiles()
        {
            // Clearing first keeps repeat navigations from adding duplicate rows.
            Profiles.Clear();

            // 1. Load profiles created and saved by the user (from SettingsService)
            var allProfiles = _settingsService.LoadParameterProfiles();

            // Map loaded ParameterProfile objects to ParameterProfileItem view models
            var userProfiles = allProfiles.Select(kvp =>
            {
                var profile = kvp.Value;
                return new ParameterProfileItem
                {
                    Name = kvp.Key,
                    KnowledgeBaseAdoption = profile.KnowledgeBaseUsageSelectedMode ,
                    ChunkingStrategy = profile.ChunkStrategySelectedMode,
                    CollectMetrics = profile.IsCollectMetricsEnabled ? "On" : "Off",
                    DateModified = profile.Date, // Use the date from the profile
                    OriginalProfile = profile
                };
            });

            foreach (var userProfile in userProfiles)
            {
                Profiles.Add(userProfile);
            }

            // 2. Create a fake profile for demonstration
            var defaultProfile = new ParameterProfile
            {
                ChunkStrategySelectedMode = "Set Chunk Size",
                ChunkSizeValue = 120,
                IsAdvancedParsing = false,
                KnowledgeBaseUsageSelectedMode = "Hybrid",
                RetrieverTopKValue = 13,
                RerankerTopKValue = 4,
                RerankerThresholdValue = 0,
                SystemPromptText = "Default system prompt...",
                MaxTokenValue = 1024,
                TemperatureValue = 0,
                IsCollectMetricsEnabled = true,
                MaxNumReferencesValue = 2,
                ReferenceThresholdValue = 0.1d,
                StreamingBatchSizeValue = 1,
                InputPromptSafetyThresholdValue = 0.75d,
                Date = DateTime.Now.AddDays(-1) // Example date
            };

            // This entry is appended after every load and exists only in memory; deleting it
            // removes the row until the next reload, when it comes back.
            Profiles.Add(new ParameterProfileItem
            {
                Name = "My Default Settings (Fake)",
                KnowledgeBaseAdoption = defaultProfile.KnowledgeBaseUsageSelectedMode,
                ChunkingStrategy = defaultProfile.ChunkStrategySelectedMode,
                CollectMetrics = defaultProfile.IsCollectMetricsEnabled ? "On" : "Off",
                DateModified = defaultProfile.Date,
                OriginalProfile = defaultProfile
            });

            // Count-based bindings do not refresh on their own, so the count change has to be
            // announced explicitly.
            OnPropertyChanged(nameof(ProfileCount));
        }

    }
}
