/*
 * Keeps the file list behind a lock, and readers receive copies. Upload events change the
 * RAGFileItem objects directly, so status and progress changes show wherever those instances are
 * held. InitializeAsync merges the middleware's list with local entries that are not yet Normal.
 */
using AISuperBuild.Models;
using AISuperBuild.Services.ClientService;

namespace AISuperBuild.Services.RAG
{
    /// <summary>
    /// The knowledge-base files in memory, filled from the middleware's file list and kept up to
    /// date from the upload service's events.
    /// </summary>
    public class RAGStateService : IRAGStateService
    {
        private readonly IClient _clientService;
        private readonly object _lock = new object();
        /// <summary>
        /// InitializeAsync replaces this list wholesale, so every read and write goes through
        /// _lock.
        /// </summary>
        private List<RAGFileItem> _files = new List<RAGFileItem>();

        public RAGStateService(IClient clientService, IRAGUploadService uploadService)
        {
            _clientService = clientService;
            uploadService.UploadProgressChanged += (item, progress) => item.UploadProgress = progress;
            uploadService.UploadStatusChanged += (item, status) =>
            {
                item.Status = status;
                // Once a file leaves Uploading, its progress is fixed: 100 for Normal and 0 for
                // any other status.
                if (status != RAGFileStatus.Uploading) item.UploadProgress = status == RAGFileStatus.Normal ? 100 : 0;
            };
        }

        public async Task InitializeAsync()
        {
            // Fetched outside the lock, so the middleware call does not block readers.
            var indexed = await _clientService.GetFileListAsync();
            lock (_lock)
            {
                // Files still pending, uploading or failed stay as they are.
                var pending = _files.Where(f => f.Status != RAGFileStatus.Normal).ToList();
                // A local non-Normal entry wins over an indexed one with the same FullPath; a file
                // being re-uploaded keeps its own entry instead of the indexed copy.
                _files = pending.Concat(indexed.Where(f => !pending.Any(p => p.FullPath == f.FullPath))).ToList();
            }
        }

        public List<RAGFileItem> GetAllFiles()
        {
            // Returns a copy, so callers can enumerate it while the list changes.
            lock (_lock) return _files.ToList();
        }

        public void AddFiles(IEnumerable<RAGFileItem> items)
        {
            lock (_lock)
            {
                foreach (var item in items)
                {
                    _files.RemoveAll(f => f.FullPath == item.FullPath);
                    _files.Add(item);
                }
            }
        }

        public void RemoveFiles(IEnumerable<RAGFileItem> items)
        {
            // items.Contains uses RAGFileItem equality, not FullPath, so removal matches the given
            // items rather than their paths.
            lock (_lock) _files.RemoveAll(items.Contains);
        }
    }
}
