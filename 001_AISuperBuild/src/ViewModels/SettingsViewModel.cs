/*
 * Holds the settings screen's data: an editable assistant name, three lists of model choices, and
 * read-only hardware and version text from literal strings. The constructor fills the lists and
 * picks each list's first entry before creating the commands.
 */
using AISuperBuild.Commands;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Input;

namespace AISuperBuild.ViewModels
{
    /// <summary>
    /// Pairs the name shown in a picker with a separate identifier for the same model. The two can
    /// differ, as the chat and embedding lists show.
    /// </summary>
    public class ModelOption
    {
        public string DisplayName { get; set; } = "";
        public string InternalName { get; set; } = "";
    }

    public class SettingsViewModel : BaseViewModel
    {
        private string _assistantName = "AI Assistant Builder";
        public string AssistantName
        {
            get => _assistantName;
            set => SetProperty(ref _assistantName, value);
        }

        /// <summary>
        /// LoadConfigurations replaces each of these in the constructor, so these initial empty
        /// collections are never the ones a view sees.
        /// </summary>
        public ObservableCollection<ModelOption> ChatModels { get; set; } = new ObservableCollection<ModelOption>();
        public ObservableCollection<ModelOption> EmbeddingModels { get; set; } = new ObservableCollection<ModelOption>();
        public ObservableCollection<ModelOption> RankerModels { get; set; } = new ObservableCollection<ModelOption>();

        /// <summary>
        /// These are plain properties that raise no change notification. LoadConfigurations sets
        /// each to the first option of its list.
        /// </summary>
        public ModelOption SelectedChatModel { get; set; }
        public ModelOption SelectedEmbeddingModel { get; set; }
        public ModelOption SelectedRankerModel { get; set; }

        public string CpuInfo { get; } = "Intel(R) Core(TM) i9-13900K";
        public string RamInfo { get; } = "32 GB @ 5600MHz";
        public string GpuInfo { get; } = "NVIDIA GeForce RTX 4090";
        public string AppVersion { get; } = "1.2.3";

        public ICommand ApplyAppearanceCommand { get; }
        public ICommand ResetAppearanceCommand { get; }
        public ICommand CheckForUpdateCommand { get; }
        public ICommand ImportConfigCommand { get; }
        public ICommand ExportConfigCommand { get; }

        public SettingsViewModel()
        {
            LoadConfigurations();

            ApplyAppearanceCommand = new RelayCommand(_ => ApplyAppearance());
            ResetAppearanceCommand = new RelayCommand(_ => ResetAppearance());
            CheckForUpdateCommand = new RelayCommand(_ => CheckForUpdate());
            ImportConfigCommand = new RelayCommand(_ => ImportConfig());
            ExportConfigCommand = new RelayCommand(_ => ExportConfig());
        }

        private void ApplyAppearance()
        {
        }

        private void ResetAppearance()
        {
        }

        private void CheckForUpdate()
        {
        }
        private void ImportConfig()
        {
        }
        private void ExportConfig()
        {
        }

        /// <summary>
        /// Replaces all three collections with new instances rather than adding to them. This
        /// raises no notification, but it runs inside the constructor, before anything can bind.
        /// Indexing with [0] requires each list to have at least one entry.
        /// </summary>
        private void LoadConfigurations()
        {
            ChatModels = new ObservableCollection<ModelOption>
            {
                new ModelOption { DisplayName = "gemma-2b-it", InternalName = "gemma-2b-it" },
                new ModelOption { DisplayName = "phi-3-mini-4k-instruct", InternalName = "phi-3-mini-4k" },
                new ModelOption { DisplayName = "llama-3-8b-instruct", InternalName = "llama-3-8b" }
            };
            // The default chat choice is whichever model is listed first, so reordering the list
            // changes the default.
            SelectedChatModel = ChatModels[0];

            EmbeddingModels = new ObservableCollection<ModelOption>
            {
                new ModelOption { DisplayName = "all-MiniLM-L6-v2", InternalName = "minilm" },
                new ModelOption { DisplayName = "bge-base-en-v1.5", InternalName = "bge-base" }
            };
            SelectedEmbeddingModel = EmbeddingModels[0];

            RankerModels = new ObservableCollection<ModelOption>
            {
                new ModelOption { DisplayName = "ms-marco-MiniLM-L-12-v2", InternalName = "msmarco" }
            };
            SelectedRankerModel = RankerModels[0];
        }
    }
}
