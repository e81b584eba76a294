/*
 * Runs multi-step model jobs (download, convert, upload) through one queue and allows at most one
 * job per model full name at a time. The Create methods build a job with its ordered steps and
 * parameters and pass it to SubmitJob. SubmitJob reserves the model name, sets a Ready status and
 * starts the queue loop if none is running. DispatchNextStep dequeues a step and hands it to its
 * service, which calls DispatchNextStep again on success or NotifyJobFailed on error. A job's
 * steps therefore chain until none remain and the name is released.
 */
using System.Collections.Concurrent;
using AISuperBuild.Models;
using AISuperBuild.Services.Configuration;
using AISuperBuild.Services.ModelService;

namespace AISuperBuild.Services.Model
{
    public class ModelPipelineService : IModelPipelineService
    {
        private readonly IModelDownloadService _downloadService;
        private readonly IModelConversionService _conversionService;
        private readonly IModelUploadService _uploadService;
        private readonly IConfigService _configService;
        
        /// <summary>
        /// Full names of models that have a job queued or running. SubmitJob adds them and
        /// ReleaseJobLock removes them, always under _lock.
        /// </summary>
        private readonly HashSet<string> _activeModels = new();
        private readonly object _lock = new();
        private readonly ConcurrentQueue<ModelPipelineJob> _jobQueue = new();
        /// <summary>
        /// True while a ProcessQueueAsync loop owns the queue. It is read and written only under
        /// _lock, so a second loop is not started beside it.
        /// </summary>
        private bool _isProcessingQueue;

        public ModelPipelineService(
            IModelDownloadService downloadService,
            IModelConversionService conversionService,
            IModelUploadService uploadService,
            IConfigService configService)
        {
            _downloadService = downloadService;
            _conversionService = conversionService;
            _uploadService = uploadService;
            _configService = configService;
        }

        public void CreateDownloadJob(ModelItem item)
        {
            var job = new ModelPipelineJob(item, new[] { ModelPipelineStep.Download }, new Dictionary<string, object>
            {
                { "ModelId", item.ModelInfo.FullName }
            });

            if (!string.IsNullOrEmpty(item.ModelInfo?.DownloadLink))
            {
                job.Parameters["DownloadUrl"] = item.ModelInfo.DownloadLink;
            }

            SubmitJob(job);
        }

        /// <summary>
        /// The returned task completes when the job ends. It faults with the failure message if a
        /// step reports an error, and it completes at once with true if the model already has a
        /// job.
        /// </summary>
        public Task CreateUploadJob(ModelItem item, string sourceDirectory, string? modelType, bool moveDirectory)
        {
            var tcs = new TaskCompletionSource<bool>();
            var job = new ModelPipelineJob(item, new[] { ModelPipelineStep.Upload }, new Dictionary<string, object>
            {
                { "SourceDirectory", sourceDirectory },
                { "ModelType", modelType! },
                { "MoveDirectory", moveDirectory }
            }, tcs);

            SubmitJob(job);
            return tcs.Task;
        }

        public void CreateLocalConversionJob(ModelItem item, string localPath, string modelType, string? parameters)
        {
            var job = new ModelPipelineJob(item, new[] { ModelPipelineStep.Convert, ModelPipelineStep.Upload }, new Dictionary<string, object>
            {
                { "LocalModelPath", localPath },
                { "Parameters", parameters! },
                { "SourceDirectory", localPath },
                { "ModelType", modelType },
                { "MoveDirectory", false }
            });
            SubmitJob(job);
        }

        public void CreateHuggingFaceConversionJob(ModelItem item, string modelId, string modelType, string? token, string? parameters)
        {
            // No SourceDirectory is set here; the Upload step gets it from LocalModelPath in
            // DispatchNextStep.
            var job = new ModelPipelineJob(item, new[] { ModelPipelineStep.Download, ModelPipelineStep.Convert, ModelPipelineStep.Upload }, new Dictionary<string, object>
            {
                { "ModelId", modelId },
                { "DownloadUrl", item.ModelInfo.DownloadLink ?? "" },
                { "TokenId", token! },
                { "Parameters", parameters! },
                { "ModelType", modelType },
                { "MoveDirectory", false }
            });
            SubmitJob(job);
        }
        
        private void SubmitJob(ModelPipelineJob job)
        {
            lock (_lock)
            {
                var modelFullName = job.TargetModel.ModelInfo.FullName;
                // A job for a model that already has one, or a job with no full name, is dropped
                // rather than queued, and an awaiting CreateUploadJob caller sees success.
                if (string.IsNullOrEmpty(modelFullName) || !_activeModels.Add(modelFullName))
                {
                    job.CompletionSource?.TrySetResult(true); // Mark as complete if job is ignored
                    return; // Model is already busy
                }
            }

            // The Ready status follows the first step. For example, Download, Convert, Upload
            // gives ReadyForDownloading; other step values leave the status unchanged.
            job.TargetModel.Status = job.Steps.Peek() switch
            {
                ModelPipelineStep.Download => ModelStatus.ReadyForDownloading,
                ModelPipelineStep.Upload => ModelStatus.ReadyForUploading,
                ModelPipelineStep.Convert => ModelStatus.ReadyForConverting,
                _ => job.TargetModel.Status
            };

            _jobQueue.Enqueue(job);

            lock(_lock)
            {
                if (!_isProcessingQueue)
                {
                    _isProcessingQueue = true;
                    // The task is not awaited. ProcessQueueAsync runs on this thread, still inside
                    // the lock, until its first await that does not finish at once.
                    _ = ProcessQueueAsync();
                }
            }
        }

        private async Task ProcessQueueAsync()
        {
            while (_jobQueue.TryDequeue(out var job))
            {
                try
                {
                    // Steps normally drain through the onNext recursion inside one
                    // DispatchNextStep call. This loop dispatches any steps left when a service
                    // returns without calling onNext or onError.
                    while (job.Steps.Any())
                    {
                        await DispatchNextStep(job);
                    }
                    // A job that failed through onError has already faulted its task.
                    job.CompletionSource?.TrySetResult(true); // Signal completion
                }
                catch (Exception)
                {
                    // Ensure the lock is released even if dispatching fails critically
                    ReleaseJobLock(job, "failed due to critical error");
                }
            }

            // A job enqueued after the last TryDequeue but before this reset found the flag still
            // set, so the loop starts again for it here.
            lock (_lock)
            {
                _isProcessingQueue = !_jobQueue.IsEmpty;
                if (_isProcessingQueue) _ = ProcessQueueAsync();
            }
        }
        
        public async Task DispatchNextStep(ModelPipelineJob job)
        {
            // Reached when the last step's service calls onNext. This ends the chain with the
            // model Available and its name released.
            if (!job.Steps.Any())
            {
                // All steps are completed, release the lock
                job.TargetModel.Status = ModelStatus.Available;
                ReleaseJobLock(job, "completed");
                return;
            }
            
            var step = job.Steps.Dequeue();

            // Upload reads SourceDirectory, so a job holding LocalModelPath has SourceDirectory
            // overridden here. A CreateHuggingFaceConversionJob job starts without SourceDirectory
            // and gets it only here.
            if (step == ModelPipelineStep.Upload && job.Parameters.ContainsKey("LocalModelPath"))
            {
                job.Parameters["SourceDirectory"] = job.Parameters["LocalModelPath"];
            }
            

            // Each service receives DispatchNextStep as onNext, so awaiting this call also awaits
            // every later step.
            switch (step)
            {
                case ModelPipelineStep.Download:
                    await _downloadService.ProcessJobAsync(job, DispatchNextStep, NotifyJobFailed);
                    break;
                case ModelPipelineStep.Convert:
                    await _conversionService.ProcessJobAsync(job, DispatchNextStep, NotifyJobFailed);
                    break;
                case ModelPipelineStep.Upload:
                    await _uploadService.ProcessJobAsync(job, DispatchNextStep, NotifyJobFailed);
                    break;
            }
        }

        public Task NotifyJobFailed(ModelPipelineJob job, string errorMessage)
        {
            // Clearing the steps stops both the onNext chain and the loop in ProcessQueueAsync. It
            // also keeps the failed model from being set to Available.
            job.Steps.Clear();
            job.CompletionSource?.TrySetException(new InvalidOperationException(errorMessage));
            ReleaseJobLock(job, "failed");
            return Task.CompletedTask;
        }

        /// <summary>
        /// Frees the model's full name so that a later SubmitJob for the same model is accepted.
        /// </summary>
        private void ReleaseJobLock(ModelPipelineJob job, string reason)
        {
            lock(_lock)
            {
                var modelFullName = job.TargetModel.ModelInfo.FullName;
                if (!string.IsNullOrEmpty(modelFullName))
                {
                    _activeModels.Remove(modelFullName);
                }
            }
        }
    }
}
