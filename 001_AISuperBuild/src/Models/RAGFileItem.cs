using AISuperBuild.ViewModels;
using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace AISuperBuild.Models
{
    /// <summary>
    /// Represents a file item in the RAG file dialog that supports two-way binding for IsSelected.
    /// </summary>
    public class RAGFileItem : BaseViewModel
    {
        /// <summary>
        /// Invoked only when IsSelected actually changes.
        /// </summary>
        public Action? OnSelectionChanged { get; set; }

        /// <summary>
        /// Invoked after IsChatSelected changes, separately from OnSelectionChanged.
        /// </summary>
        public Action? OnChatSelectionChanged { get; set; }

        /// <summary>
        /// bool? allows a third, null state, such as an indeterminate three-state CheckBox; it
        /// starts as false, not null.
        /// </summary>
        private bool? _isSelected = false;
        /// <summary>
        /// Indicates if the file is currently selected by the user.
        /// </summary>
        public bool? IsSelected
        {
            get => _isSelected;
            set
            {
                if (SetProperty(ref _isSelected, value))
                {
                    OnSelectionChanged?.Invoke();
                }
            }
        }

        private bool _isChatSelected;
        public bool IsChatSelected
        {
            get => _isChatSelected;
            set
            {
                // This is the same change guard as SetProperty, written by hand. PropertyChanged
                // is raised before OnChatSelectionChanged, so the callback sees the updated value.
                if (_isChatSelected != value)
                {
                    _isChatSelected = value;
                    OnPropertyChanged();
                    OnChatSelectionChanged?.Invoke();
                }
            }
        }

        private string _name = "";
        /// <summary>
        /// Name of the file.
        /// </summary>
        public string Name
        {
            get => _name;
            set => SetProperty(ref _name, value);
        }
        /// <summary>
        /// Recomputed on every read, with no change notification when Path or Name changes. An
        /// empty Path yields just Name, which is a relative path.
        /// </summary>
        public string FullPath { get { return System.IO.Path.Combine(Path, Name); } }

        private string _type = "";
        /// <summary>
        /// Type or extension of the file.
        /// </summary>
        public string Type
        {
            get => _type;
            set => SetProperty(ref _type, value);
        }

        private string _size = "";
        /// <summary>
        /// Size of the file.
        /// </summary>
        public string Size
        {
            get => _size;
            set => SetProperty(ref _size, value);
        }

        private string _path = "";
        /// <summary>
        /// Path of the file.
        /// </summary>
        public string Path
        {
            get => _path;
            set => SetProperty(ref _path, value);
        }

        private DateTime? _dateAdded;
        /// <summary>
        /// Date the file was added.
        /// </summary>
        public DateTime? DateAdded
        {
            get => _dateAdded;
            set => SetProperty(ref _dateAdded, value);
        }

        private RAGFileStatus _status;
        /// <summary>
        /// Current status of the file (uploaded, pending, completed, etc.).
        /// </summary>
        public RAGFileStatus Status
        {
            get => _status;
            set => SetProperty(ref _status, value);
        }

        private int _uploadProgress;
        /// <summary>
        /// Upload progress percentage of the file (0-100).
        /// </summary>
        public int UploadProgress
        {
            get => _uploadProgress;
            set => SetProperty(ref _uploadProgress, value);
        }

        /// <summary>
        /// Cached decoded image; stays null while the file is missing or unreadable.
        /// </summary>
        private ImageSource? _thumbnail;

        /// <summary>
        /// Gets a thumbnail representation of the specified image file.
        /// </summary>
        /// <remarks>The thumbnail is created with a fixed pixel width of 100 and cached for efficient
        /// access. This property returns null if the file does not exist or cannot be loaded as an
        /// image.</remarks>
        public ImageSource? Thumbnail
        {
            get
            {
                // A null result is not cached, so every read retries the disk until a load
                // succeeds. A loaded image is kept even if Path or Name later change.
                if (_thumbnail == null)
                    _thumbnail = CreateThumbnail(FullPath);
                return _thumbnail;
            }
        }

        /// <summary>
        /// Returns a small, frozen image, or null when the file is missing or cannot be decoded.
        /// </summary>
        private ImageSource? CreateThumbnail(string filePath)
        {
            // Checking first avoids an exception for files that have been deleted or moved.
            if (!File.Exists(filePath))
                return null;

            try
            {
                // CacheOption, UriSource and DecodePixelWidth are only honored when set between
                // BeginInit and EndInit.
                BitmapImage image = new BitmapImage();
                image.BeginInit();
                // Critical: Ensure the file is read into memory so the UI doesn't lock the file
                image.CacheOption = BitmapCacheOption.OnLoad;
                // Critical: Use UriSource + DecodePixelWidth to speed up loading
                image.UriSource = new Uri(filePath);
                // Only the width is given, so the height keeps the aspect ratio; for example, a
                // 1000x500 image decodes at 100x50.
                image.DecodePixelWidth = 100;
                // With OnLoad, decoding happens here, so a bad image throws inside the try.
                image.EndInit();
                // Makes the image safe to use across threads
                image.Freeze();

                return image;
            }
            catch (Exception)
            {
                // Non-image files, decode errors, and relative paths rejected by new Uri all end
                // here as null, so the item shows no thumbnail.
                return null;
            }
        }
    }
}
