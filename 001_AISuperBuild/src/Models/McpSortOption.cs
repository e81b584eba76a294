namespace AISuperBuild.Models
{
    /// <summary>
    /// Represents a sort option for Model Context Protocol (MCP) result ordering.
    /// </summary>
    public class McpSortOption
    {
        /// <summary>
        /// Gets or sets the display name of the sort option.
        /// This is typically shown to end users in the UI.
        /// </summary>
        public string Name { get; set; } = string.Empty;

        /// <summary>
        /// Gets or sets the internal value used to identify the sort option. Usually a lowercase key.
        /// </summary>
        public string Value { get; set; } = string.Empty;
    }
}
