namespace AISuperBuild.Models
{
    /// <summary>
    /// Represents an MCP source option (e.g. Azure or Docker).
    /// </summary>
    public class McpSourceItem
    {
        /// <summary>
        /// The display name shown to the user in the UI.
        /// </summary>
        public string Name { get; set; } = string.Empty;

        /// <summary>
        /// Gets or sets the file path and name of the icon image used with the item.
        /// </summary>
        public string Icon { get; set; } = string.Empty;

        /// <summary>
        /// Gets or sets the internal value used to represent the item.
        /// </summary>
        public string Value { get; set; } = string.Empty;
    }
}
