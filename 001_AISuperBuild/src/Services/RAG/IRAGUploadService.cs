using AISuperBuild.Models;

namespace AISuperBuild.Services.RAG
{
    /// <summary>
    /// Uploads knowledge-base files to the middleware one at a time, reporting each file's
    /// progress and status.
    /// </summary>
    public interface IRAGUploadService
    {
        event Action<RAGFileItem, int>? UploadProgressChanged;
        event Action<RAGFileItem, RAGFileStatus>? UploadStatusChanged;
        event Func<Task>? QueueProcessingCompleted;
        void EnqueueFiles(IEnumerable<RAGFileItem> items);
        void EnqueueRetry(RAGFileItem item);
        void CancelFile(RAGFileItem item);
    }
}
