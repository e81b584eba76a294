using System.Collections.ObjectModel;
using AISuperBuild.DTOs;
using AISuperBuild.ViewModels;

namespace AISuperBuild.Models
{
    /// <summary>
    /// Represents a model item in the application, wrapping AIModelInfo for Two-Way Binding support
    /// and maintaining dynamic UI state like Download Status.
    /// </summary>
    public class ModelItem : BaseViewModel
    {
        /// <summary>
        /// The underlying AI Model information (name, description, metrics, etc.)
        /// </summary>
        public required AIModelInfo ModelInfo { get; set; }

        /// <summary>
        /// Backing field for IsSelected, read by the parent through OnSelectionChanged.
        /// </summary>
        private bool _isSelected;
        /// <summary>
        /// Indicates if the model is currently selected by the user.
        /// </summary>
        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                // The parent callback runs only when SetProperty reports a change, so assigning
                // the current value again does not notify the parent.
                if (SetProperty(ref _isSelected, value))
                {
                    OnSelectionChanged?.Invoke();
                }
            }
        }

        private bool _isDeleting;
        /// <summary>
        /// Indicates if the model is currently being deleted.
        /// </summary>
        public bool IsDeleting
        {
            get => _isDeleting;
            set => SetProperty(ref _isDeleting, value);
        }

        private ModelStatus _status;
        /// <summary>
        /// Current status of the model (e.g., Not Downloaded, Downloading, Downloaded).
        /// </summary>
        public ModelStatus Status
        {
            get => _status;
            // Only an available model may be deleted, so each status change recomputes
            // IsDeletable; ModelListViewModel's refresh also keeps models in use from it.
            set
            {
                if (SetProperty(ref _status, value)) IsDeletable = value == ModelStatus.Available;
            }
        }

        /// <summary>
        /// Nothing here clamps the value, so callers must keep it within 0-100.
        /// </summary>
        private int _progress;
        /// <summary>
        /// Current progress percentage of the model download (0-100).
        /// </summary>
        public int Progress
        {
            get => _progress;
            set => SetProperty(ref _progress, value);
        }

        private bool _isDeletable;

        /// <summary>
        /// Starts as an empty collection, so bindings see no tags rather than null.
        /// </summary>
        private ObservableCollection<string> _typeTags = new ObservableCollection<string>();

        /// <summary>
        /// Gets or sets the collection of tags describing the type or capabilities of an object.
        /// </summary>
        public ObservableCollection<string> TypeTags
        {
            get => _typeTags;
            // Replacing the whole collection raises PropertyChanged here; adding or removing tags
            // raises only the collection's own change events.
            set
            {
                _typeTags = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Indicates if the model has been downloaded and can be safely deleted.
        /// </summary>
        public bool IsDeletable
        {
            get => _isDeletable;
            set => SetProperty(ref _isDeletable, value);
        }

        /// <summary>
        /// Action fired when selection changes to notify parent view models (e.g., ModelsScreenViewModel).
        /// </summary>
        public Action? OnSelectionChanged { get; set; }
    }
}
