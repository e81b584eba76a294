namespace AISuperBuild.Models.Results
{
    /// <summary>
    /// Aggregates the results of an AI Assistant configuration import, broken down by category.
    /// </summary>
    public class ImportSummary
    {
        /// <summary>
        /// Gets or sets the result of importing Custom AI Assistants.
        /// </summary>
        public ImportCategoryResult Assistants { get; set; } = new() { CategoryName = "AI Assistant" };

        /// <summary>
        /// Gets or sets the result of importing Downloaded Models.
        /// </summary>
        public ImportCategoryResult Models { get; set; } = new() { CategoryName = "Downloaded Model" };

        /// <summary>
        /// Gets or sets the result of importing Knowledge Bases.
        /// </summary>
        public ImportCategoryResult KnowledgeBase { get; set; } = new() { CategoryName = "Knowledge Base" };

        /// <summary>
        /// Gets or sets the result of importing MCP Agents.
        /// </summary>
        public ImportCategoryResult MCPAgents { get; set; } = new() { CategoryName = "MCP Agent" };

        /// <summary>
        /// Gets a value indicating whether any category has pending (unprocessed) status.
        /// </summary>
        public bool HasAnyPending => Assistants.IsPending || Models.IsPending || KnowledgeBase.IsPending || MCPAgents.IsPending;

        /// <summary>
        /// Gets a value indicating whether any category has failed items.
        /// </summary>
        public bool HasAnyFailure => Assistants.Failed > 0 || Models.Failed > 0 || KnowledgeBase.Failed > 0 || MCPAgents.Failed > 0;
    }
}
