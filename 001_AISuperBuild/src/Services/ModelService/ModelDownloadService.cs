using System;
using System.IO;
using System.Threading.Tasks;
using AISuperBuild.Services.ClientService;
using AISuperBuild.Services.Configuration;
using AISuperBuild.Models;

namespace AISuperBuild.Services.ModelService
{
    public class ModelDownloadService : IModelDownloadService
    {
        private readonly IClient _clientService;
        private readonly IConfigService _configService;

        public event Action<ModelItem, int>? DownloadProgressChanged;
        public event Action<ModelItem, ModelStatus>? DownloadStatusChanged;

        public ModelDownloadService(IClient clientService, IConfigService configService)
        {
            _clientService = clientService;
            _configService = configService;
        }

        /// <summary>
        /// Resolves the target folder and URL, stores them in job.Parameters for later stages,
        /// downloads through the backend, then calls onNext. Any failure, including one thrown by
        /// onNext itself, raises DownloadFailed and goes to onError instead of propagating.
        /// </summary>
        public async Task ProcessJobAsync(
            ModelPipelineJob job, 
            Func<ModelPipelineJob, Task> onNext, 
            Func<ModelPipelineJob, string, Task> onError)
        {
            var targetModel = job.TargetModel;

            try
            {
                // We read the LocalModelHub from the current application config.
                var localModelPath = _configService.AppConfig?.LocalModelHub;
                
                // Validation
                if (string.IsNullOrEmpty(localModelPath) || targetModel.ModelInfo.FullName == null)
                {
                    throw new InvalidOperationException($"Download path or model name is invalid for {targetModel.ModelInfo.ShortName}.");
                }

                // Trigger UI update - starting download
                DownloadStatusChanged?.Invoke(targetModel, ModelStatus.Downloading);

                // Use the given download URL, or build one from the model id
                string downloadUrl;
                            // An explicit DownloadUrl takes priority over a ModelId; empty or
                            // non-string values are treated as absent.
                            if (job.Parameters.TryGetValue("DownloadUrl", out var urlObj)
                    && urlObj is string url && !string.IsNullOrEmpty(url))
                {
                    downloadUrl = url;
                }
                else if (job.Parameters.TryGetValue("ModelId", out var idObj)
                    && idObj is string modelId && !string.IsNullOrEmpty(modelId))
                {
                    // AppConfig was null-checked above only through LocalModelHub; a null
                    // AppConfig throws before this point, so this dereference is reached only with
                    // a config present.
                    downloadUrl = $"{_configService.AppConfig.DownloadEndpoint}/{modelId}";
                }
                else
                {
                    throw new InvalidDataException("Download job is missing required 'DownloadUrl' or 'ModelId' parameter.");
                }

                var fullModelPath = Path.Combine(localModelPath, targetModel.ModelInfo.FullName);
                
                // Assign these prepared parameters to the job context for the downstream stages
                job.Parameters["LocalModelPath"] = fullModelPath;
                // Downstream stages read these keys, so they are set before the download and stay
                // set even if it fails.
                job.Parameters["DownloadLink"] = downloadUrl;

                // Create a progress handler that maps gRPC responses to our UI event
                var progressHandler = new Progress<SuperBuilderWinService.DownloadFilesResponse>(report =>
                {
                    // Forward the raw 0-100 progress down to the UI layer
                    DownloadProgressChanged?.Invoke(targetModel, report.Progress);
                });

                // Invoke the backend microservice file download
                var tokenId = job.Parameters.GetValueOrDefault("TokenId") as string;
                // TokenId may be absent or not a string, in which case null is passed.
                await _clientService.DownloadFileAsync(downloadUrl, fullModelPath, progressHandler, tokenId);
                
                // On success, route downstream to the next stage
                await onNext(job);
            }
            catch (Exception ex)
            {
                // FullName may be null here when validation was the failure, leaving the name
                // blank in the message.
                var errorMessage = $"Download failed for {targetModel.ModelInfo.FullName}: {ex.Message}";
                
                // Trigger UI update - download failed
                DownloadStatusChanged?.Invoke(targetModel, ModelStatus.DownloadFailed);
                
                await onError(job, errorMessage);
            }
        }
    }
}
