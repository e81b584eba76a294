/*
 * Shows the configuration held by a config service as indented JSON text and as a list of models,
 * and keeps both in step with the service. The constructor subscribes to the service's
 * PropertyChanged event. An AppConfig change rebuilds the text and the model list, and an
 * IsLoading change is raised again on this object. The commands load through the service, save the
 * shown JSON through a file dialog, or import a chosen file and then reload. Dispose removes the
 * handler so the service no longer holds a reference to this object.
 */
using AISuperBuild.Commands;
using AISuperBuild.DTOs;
using AISuperBuild.Services.Configuration;
using AISuperBuild.Services.UI;
using Microsoft.Win32;
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;

namespace AISuperBuild.ViewModels
{
    public class ConfigInfoViewModel : BaseViewModel, IDisposable
    {
        private readonly IConfigService _configService;
        private readonly IFileDialogService _fileDialogService;

        private string _configText = "Press 'Load Configuration' to start...";
        public string ConfigText
        {
            get => _configText;
            private set => SetProperty(ref _configText, value);
        }

        /// <summary>
        /// Views hear of changes to this value only because the service handler raises IsLoading
        /// again here.
        /// </summary>
        public bool IsLoading => _configService.IsLoading;

        public ObservableCollection<AIModelInfo> AllModels { get; } = new ObservableCollection<AIModelInfo>();

        public ICommand LoadConfigCommand { get; }
        public ICommand SaveConfigCommand { get; }
        public ICommand ImportConfigCommand { get; }

        public ConfigInfoViewModel(IConfigService configService, IFileDialogService fileDialogService)
        {
            _configService = configService;
            _fileDialogService = fileDialogService;

            _configService.PropertyChanged += OnConfigServicePropertyChanged;

            LoadConfigCommand = new RelayCommand(async (_) => await _configService.LoadConfigAsync());
            // Save is offered only while the service holds a configuration.
            SaveConfigCommand = new RelayCommand(_ => ExecuteSaveToFile(), _ => _configService.AppConfig != null);
            ImportConfigCommand = new RelayCommand(async (_) => await ExecuteImportConfig());

            // Fills the text and list from a configuration the service may already hold, since the
            // handler reacts only to later changes.
            UpdateConfigText();
            UpdateAllModelsCollection();
        }

        private void OnConfigServicePropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(IConfigService.IsLoading))
            {
                OnPropertyChanged(nameof(IsLoading));
            }
            if (e.PropertyName == nameof(IConfigService.AppConfig))
            {
                UpdateConfigText();
                UpdateAllModelsCollection();
            }
        }

        private void UpdateConfigText()
        {
            // A null configuration can mean a failed load or none loaded yet, and one message
            // covers both.
            if (_configService.AppConfig != null)
            {
                var options = new JsonSerializerOptions { WriteIndented = true };
                ConfigText = JsonSerializer.Serialize(_configService.AppConfig, options);
            }
            else
            {
                ConfigText = "Failed to load configuration or configuration is empty.";
            }
        }

        private void UpdateAllModelsCollection()
        {
            // The same collection instance is cleared and refilled, because the property is
            // get-only and bound views keep that instance. A null at any step of the chain leaves
            // the list empty.
            AllModels.Clear();
            if (_configService.AppConfig?.ActiveAssistant?.AllModels != null)
            {
                foreach (var model in _configService.AppConfig.ActiveAssistant.AllModels)
                {
                    AllModels.Add(model);
                }
            }
        }

        private async Task ExecuteImportConfig()
        {
            string filePath = _fileDialogService.FileDialog_ImportUserConfig(
                "Import Configuration", 
                "AIA Configuration File (*.aia)|*.aia|All files (*.*)|*.*");

            // A null or empty path is taken as a cancelled dialog, and nothing further happens.
            if (string.IsNullOrEmpty(filePath))
                return;

            try
            {
                // Failures come back either as an unsuccessful response or as an exception, and
                // each gets its own error box. Only a success triggers the reload, which refreshes
                // the text and model list through the AppConfig change.
                var response = await _configService.ImportConfigAsync(filePath);
                if (response.Success)
                {
                    MessageBox.Show(
                        $"Configuration imported successfully from:\n{filePath}\n\n{response.Message}",
                        "Success",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                    
                    // After import, reload the config
                    await _configService.LoadConfigAsync();
                }
                else
                {
                    MessageBox.Show(
                        $"Failed to import configuration:\n{response.Message}",
                        "Error",
                        MessageBoxButton.OK,
                        MessageBoxImage.Error);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    $"An unexpected error occurred during import: {ex.Message}",
                    "Error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        private void ExecuteSaveToFile()
        {
            // Writes the text as last serialized, with "config.json" offered as the default file
            // name.
            _fileDialogService.SaveFile("Save Configuration", "config.json", ConfigText);
        }

        public void Dispose()
        {
            _configService.PropertyChanged -= OnConfigServicePropertyChanged;
        }
    }
}
