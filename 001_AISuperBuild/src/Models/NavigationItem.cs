namespace AISuperBuild.Models
{
    /// <summary>
    /// Represents an item in the application navigation menu.
    /// </summary>
    public class NavigationItem
    {
        /// <summary>
        /// The display name shown in the menu.
        /// </summary>
        public required string Name { get; set; }

        /// <summary>
        /// The ViewModel type to navigate to when this item is selected.
        /// </summary>
        public required Type ViewModelType { get; set; }

        /// <summary>
        /// string style key for the icon
        /// </summary>
        public required string IconStyleKey { get; set; }
    }
}
