using AISuperBuild.Models;

namespace AISuperBuild.Services.RAG
{
    /// <summary>
    /// The knowledge-base files in memory: those the middleware has indexed and those being
    /// uploaded, each with its status and progress.
    /// </summary>
    public interface IRAGStateService
    {
        /// <summary>
        /// Reloads the list from the middleware's indexed files, keeping files not yet indexed.
        /// </summary>
        Task InitializeAsync();
        List<RAGFileItem> GetAllFiles();
        /// <summary>
        /// Adds the files, replacing those of the same full path.
        /// </summary>
        void AddFiles(IEnumerable<RAGFileItem> items);
        void RemoveFiles(IEnumerable<RAGFileItem> items);
    }
}
