using AISuperBuild.Models.Results;

namespace AISuperBuild.Services
{
    /// <summary>
    /// Reads a configuration package: encryption check, extraction and analysis to a temp folder,
    /// the import itself (rolled back on failure or cancel) and removal of the temp folder.
    /// </summary>
    public interface IImportExecutionService
    {
        bool IsZipEncrypted(string zipPath);
        Task<ImportAnalysisResult> AnalyzeZipAsync(string zipPath, string? password = null, CancellationToken token = default);
        Task<ImportSummary> ExecuteImportAsync(string tempPath, ImportOptions options, IProgress<(string Message, int Percent)> progress, CancellationToken token);
        void Cleanup(string tempPath);
        /// <summary>
        /// Applies what a setup-mode import staged, once the middleware is ready.
        /// </summary>
        Task ApplyPendingAsync();
    }

    /// <summary>
    /// What an extracted package holds; the caller owns TempPath.
    /// </summary>
    public class ImportAnalysisResult
    {
        public string TempPath { get; set; } = string.Empty;
        public bool HasAppInfo { get; set; }
        public bool HasAssistants { get; set; }
        public bool HasModels { get; set; }
        public bool HasKnowledgeBase { get; set; }
        public bool HasMCPAgents { get; set; }
        public int AssistantsCount { get; set; }
        public int ModelsCount { get; set; }
        public int KnowledgeBaseCount { get; set; }
        public int MCPAgentsCount { get; set; }
    }

    /// <summary>
    /// The categories to import; setup mode stages MCP agents and knowledge-base files for later.
    /// </summary>
    public class ImportOptions
    {
        public bool ImportAssistants { get; set; }
        public bool ImportModels { get; set; }
        public bool ImportKnowledgeBase { get; set; }
        public bool ImportMCPAgents { get; set; }
        public bool IsSetupMode { get; set; }
    }
}
