namespace AISuperBuild.Models
{
    /// <summary>
    /// Represents a single item in the release notes, including its display text and layout margins.
    /// </summary>
    public class ReleaseNoteItem
    {
        /// <summary>
        /// The text content of the release note item.
        /// </summary>
        public string Text { get; set; }

        /// <summary>
        /// The layout margins for the item within the UI list.
        /// </summary>
        public System.Windows.Thickness ItemMargin { get; set; }
    }
}
