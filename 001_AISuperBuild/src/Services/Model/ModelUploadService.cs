/*
 * Runs the upload step of a pipeline job. It reads the source directory, model type, move flag and
 * an optional download link from the job parameters, then uploads the directory through the client
 * under the directory's own name. On success it calls onNext; any failure raises
 * UploadStatusChanged with UploadFailed and passes a message naming the model to onError.
 */
using AISuperBuild.Models;
using AISuperBuild.Services.ClientService;
using System;
using System.IO;
using System.Threading.Tasks;

namespace AISuperBuild.Services.Model
{
    public class ModelUploadService : IModelUploadService
    {
        private readonly IClient _clientService;

        public event Action<ModelItem, ModelStatus>? UploadStatusChanged;
        public event Action<ModelItem, int>? UploadProgressChanged;

        public ModelUploadService(IClient clientService)
        {
            _clientService = clientService;
        }

        public async Task ProcessJobAsync(ModelPipelineJob job, Func<ModelPipelineJob, Task> onNext, Func<ModelPipelineJob, string, Task> onError)
        {
            var item = job.TargetModel;

            try
            {
                // The indexer throws KeyNotFoundException when a key is absent, and the bool cast
                // throws on a null or non-bool value. Both land in the catch as an upload failure.
                var sourceDirectory = job.Parameters["SourceDirectory"] as string;
                var modelTypeStr = job.Parameters["ModelType"] as string;
                var move = (bool)job.Parameters["MoveDirectory"];
                // The Download step stores the link it used under "DownloadLink"; a job without
                // that step (an upload or a local conversion) sends an empty string.
                var downloadlink = job.Parameters.GetValueOrDefault("DownloadLink") as string;
                var downloadUrl = (downloadlink ?? "");

                if (string.IsNullOrEmpty(sourceDirectory) || string.IsNullOrEmpty(modelTypeStr))
                {
                    throw new InvalidDataException("SourceDirectory or ModelType parameter is missing for the upload step.");
                }

                UploadStatusChanged?.Invoke(item, ModelStatus.Uploading);

                // The upload name is the last path segment; for example, C:\models\llama-7b gives
                // llama-7b.
                var editedModelName = new DirectoryInfo(sourceDirectory).Name;
                await _clientService.UploadModelAsync(sourceDirectory, editedModelName, modelTypeStr, move, downloadUrl);
                await onNext(job);
            }
            catch (Exception ex)
            {
                var fullName = $"Upload failed for {item.ModelInfo.FullName}: {ex.Message}";
                UploadStatusChanged?.Invoke(item, ModelStatus.UploadFailed);
                await onError(job, fullName);
            }
        }
    }
}
