/*
 * Uploads RAG files one at a time from a shared queue and reports each file's status and percent
 * progress through events. EnqueueFiles and EnqueueRetry add items under _queueLock and start
 * ProcessUploadQueueAsync on the thread pool. The _isProcessing flag lets only one loop run, so
 * extra starts return at once. The loop takes items until the queue is empty, then awaits
 * QueueProcessingCompleted.
 */
using AISuperBuild.Models;
using AISuperBuild.Services.ClientService;
using System.IO;

namespace AISuperBuild.Services.RAG
{
    /// <summary>
    /// RAG 文件上传服务的实现。
    /// </summary>
    public class RAGUploadService : IRAGUploadService
    {
        private readonly IClient _clientService;
        private readonly object _queueLock = new object();
        private bool _isProcessing = false;
        /// <summary>
        /// Not readonly, because CancelFile replaces it with a filtered copy. Every read and write
        /// of it happens under _queueLock.
        /// </summary>
        private Queue<RAGFileItem> _uploadQueue = new Queue<RAGFileItem>();

        public event Action<RAGFileItem, int>? UploadProgressChanged;
        public event Action<RAGFileItem, RAGFileStatus>? UploadStatusChanged;
        public event Func<Task>? QueueProcessingCompleted;

        public RAGUploadService(IClient clientService)
        {
            _clientService = clientService;
        }

        public void EnqueueFiles(IEnumerable<RAGFileItem> items)
        {
            lock (_queueLock)
            {
                foreach (var item in items)
                {
                    // Only items that are not already queued and are in ReadyForUpload or Failed
                    // status are added. A file that is Uploading or Normal is skipped.
                    if (!_uploadQueue.Contains(item) && (item.Status == RAGFileStatus.ReadyForUpload || item.Status == RAGFileStatus.Failed))
                    {
                        _uploadQueue.Enqueue(item);
                        UploadStatusChanged?.Invoke(item, RAGFileStatus.ReadyForUpload);
                    }
                }
            }
            _ = Task.Run(ProcessUploadQueueAsync);
        }
        public void EnqueueRetry(RAGFileItem item)
        {
            // Unlike EnqueueFiles, this makes no duplicate or status check, so the item can sit in
            // the queue twice.
            lock (_queueLock) _uploadQueue.Enqueue(item!);
            _ = Task.Run(ProcessUploadQueueAsync);
        }

        public void CancelFile(RAGFileItem item)
        {
            lock (_queueLock)
            {
                // Only waiting items are removed; a file the loop has already dequeued keeps
                // uploading.
                var newQueue = new Queue<RAGFileItem>(_uploadQueue.Where(i => i != item));
                _uploadQueue = newQueue;
            }
        }

        private async Task ProcessUploadQueueAsync()
        {
            lock (_queueLock)
            {
                // Returns before the try, so a redundant start never raises
                // QueueProcessingCompleted; only the loop holding the flag does.
                if (_isProcessing) return;
                _isProcessing = true;
            }
            try
            {
                while (true) // 循环处理，直到队列为空
                {
                    RAGFileItem? itemToUpload = null;
                    // Lock
                    lock (_queueLock)
                    {
                        if (!_uploadQueue.Any())
                        {
                            _isProcessing = false;
                            break; // 队列为空，退出循环
                        }
                        itemToUpload = _uploadQueue.Dequeue();
                    }
                    // Path is the folder and Name the file name; for example, D:\docs plus a.pdf
                    // gives D:\docs\a.pdf.
                    string fullPath = Path.Combine(itemToUpload.Path!, itemToUpload.Name!);
                    UploadStatusChanged?.Invoke(itemToUpload, RAGFileStatus.Uploading);

                    try
                    {
                        // 将获取到的项目传递给IClient进行实际的数据传输
                        // 上传完成处理
                        var apiMethot = itemToUpload.Type.Equals("png", StringComparison.OrdinalIgnoreCase) ||
                                        itemToUpload.Type.Equals("jpg", StringComparison.OrdinalIgnoreCase) ||
                                        itemToUpload.Type.Equals("jpeg", StringComparison.OrdinalIgnoreCase) ? "QueryImages" : "";
                        await _clientService.AddFilesAsync(new List<string> { fullPath }, progress =>
                        {
                            // Takes the text after the last '(' and strips "%)", so "a.pdf (45%)"
                            // gives 45. Text without that form fails to parse and raises no event.
                            if (int.TryParse(progress.Split('(').LastOrDefault()?.Replace("%)", ""), out int p))
                            {
                                UploadProgressChanged?.Invoke(itemToUpload, p);
                            }
                        }, apiMethot);
                        UploadStatusChanged?.Invoke(itemToUpload, RAGFileStatus.Normal);
                    }
                    catch (Exception ex)
                    {
                        // A failed file does not stop the loop, which moves on to the next item.
                        UploadStatusChanged?.Invoke(itemToUpload, RAGFileStatus.Failed);
                    }
                }
            }
            catch
            {
                // A loop left by an exception still holds the flag. One that found the queue empty
                // cleared it under the lock, and a newer loop may hold it by now.
                lock (_queueLock) _isProcessing = false;
                throw;
            }
            finally
            {
                // The flag is cleared before the completion handler runs, so files queued by that
                // handler start a new loop.
                // 队列处理完毕后，通知ViewModel去激活下一组
                if (QueueProcessingCompleted != null)
                {
                    // With several handlers subscribed, awaiting the event awaits only the task
                    // returned by the last handler.
                    await QueueProcessingCompleted();
                }
            }
        }
    }
}
