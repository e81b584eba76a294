using AISuperBuild.ViewModels;

namespace AISuperBuild.Models
{
    /// <summary>
    /// Represents a filterable tag item that can be toggled by the user.
    /// </summary>
    public class TagFilterItem : BaseViewModel
    {
        private string _name = string.Empty;
        /// <summary>
        /// Backing field for IsChecked, which raises IsCheckedChanged.
        /// </summary>
        private bool _isChecked;

        /// <summary>
        /// The internal value of the tag (e.g., "LLM", "Optimized", "Downloaded").
        /// </summary>
        public string TagValue { get; set; } = string.Empty;

        /// <summary>
        /// The display name of the tag.
        /// </summary>
        public string Name
        {
            get => _name;
            set => SetProperty(ref _name, value);
        }

        /// <summary>
        /// Indicates whether this tag is currently selected for filtering.
        /// </summary>
        public bool IsChecked
        {
            get => _isChecked;
            set
            {
                // The event fires only when SetProperty reports a change, so assigning the same
                // value twice raises it once.
                if (SetProperty(ref _isChecked, value))
                {
                    // The item itself is the sender, so one handler can serve every tag and read
                    // its state.
                    IsCheckedChanged?.Invoke(this, EventArgs.Empty);
                }
            }
        }

        /// <summary>
        /// Raised after _isChecked already holds the new value, so handlers can read IsChecked
        /// directly.
        /// </summary>
        public event EventHandler? IsCheckedChanged;
    }
}
