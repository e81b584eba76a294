namespace AISuperBuild.Models.Results
{
    /// <summary>
    /// Represents the user's selection of what AI Assistant configurations to export.
    /// </summary>
    public class ExportOptionsResult
    {
        /// <summary>
        /// Gets or sets a value indicating whether to include Custom AI Assistants in the export.
        /// </summary>
        public bool IncludeAssistants { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether to include Downloaded Models in the export.
        /// </summary>
        public bool IncludeModels { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether to include Knowledge Bases (RAG files metadata).
        /// </summary>
        public bool IncludeKnowledgeBase { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether to include MCP Agents in the export.
        /// </summary>
        public bool IncludeMCPAgent { get; set; }

        /// <summary>
        /// Gets or sets the password used to encrypt the export file.
        /// </summary>
        public string EncryptionPassword { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the export was cancelled.
        /// </summary>
        public bool IsCancelled { get; set; }
    }
}
