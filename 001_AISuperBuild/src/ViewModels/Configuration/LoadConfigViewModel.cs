using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.Json;
using System.Windows.Input;
using AISuperBuild.Commands;
using AISuperBuild.Models;
using AISuperBuild.Services.Configuration;

namespace AISuperBuild.ViewModels.Configuration
{
    /// <summary>
    /// ViewModel for the UserControl that allows the user to select a parameter setting configuration to load.
    /// </summary>
    public class LoadConfigViewModel : BaseViewModel
    {
        private readonly SettingsService _settingsService;
        private ParameterProfileItem _selectedProfile;

        // Action to call to signal completion and close the parent window
        private Action<ParameterProfile> _closeAction;


        /// <summary>
        /// A collection of all available parameter configuration profiles, displayed in the DataGrid.
        /// </summary>
        public ObservableCollection<ParameterProfileItem> Profiles { get; } = new ObservableCollection<ParameterProfileItem>();

        /// <summary>
        /// Gets or sets the parameter configuration profile that the user has selected in the list.
        /// </summary>
        public ParameterProfileItem SelectedProfile
        {
            get => _selectedProfile;
            set => SetProperty(ref _selectedProfile, value);
        }

        /// <summary>
        /// Command to apply the selected parameter profile and close the window.
        /// </summary>
        public ICommand ApplyCommand { get; }

        /// <summary>
        /// Command to cancel the operation and close the window without applying selection.
        /// </summary>
        public ICommand CancelCommand { get; }

        /// <summary>
        /// Profiles load once, in the constructor, so this list does not reflect later changes to
        /// stored profiles unless a new instance is created.
        /// </summary>
        public LoadConfigViewModel(SettingsService settingsService, Action<ParameterProfile> closeAction)
        {
            _settingsService = settingsService;
            _closeAction = closeAction;

            // Apply stays disabled until a row is selected, so ApplySelection can dereference
            // SelectedProfile without a null check.
            ApplyCommand = new RelayCommand(_ => ApplySelection(), _ => SelectedProfile != null);
            CancelCommand = new RelayCommand(_ => Cancel());

            LoadProfiles();
        }

        /// <summary>
        /// Loads the available parameter profiles from the settings service and adds them to the collection for display.
        /// </summary>
        private void LoadProfiles()
        {
            var allProfiles = _settingsService.LoadParameterProfiles();
            // Profiles are shown in key order, so names sort by the ordering OrderBy uses for
            // strings rather than by date.
            foreach (var kvp in allProfiles.OrderBy(p => p.Key))
            {
                var profile = kvp.Value;
                Profiles.Add(new ParameterProfileItem
                {
                    Name = kvp.Key,
                    KnowledgeBaseAdoption = profile.KnowledgeBaseUsageSelectedMode,
                    ChunkingStrategy = profile.ChunkStrategySelectedMode,
                    CollectMetrics = profile.IsCollectMetricsEnabled ? "On" : "Off",
                    DateModified = profile.Date, // Use the date from the profile
                    OriginalProfile = profile
                });
            }
        }

        /// <summary>
        /// Applies the selected parameter profile and signals the parent window to close, returning the selected profile.
        /// </summary>
        private void ApplySelection()
        {
            // The stored profile object itself is returned, not a copy, so any edits the caller
            // makes are applied to that same instance.
            _closeAction?.Invoke(SelectedProfile.OriginalProfile);
        }

        /// <summary>
        /// Signals the parent window to close without applying any selection.
        /// </summary>
        private void Cancel()
        {
            // Null tells the host that nothing was chosen, so the receiving code must treat null
            // as cancel rather than as a profile.
            _closeAction?.Invoke(null);
        }
    }
}
