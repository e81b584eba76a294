using AISuperBuild.Models;

namespace AISuperBuild.Services.Model
{
    /// <summary>
    /// Queues model jobs (download, convert, upload), one job per model at a time.
    /// </summary>
    public interface IModelPipelineService
    {
        void CreateDownloadJob(ModelItem item);
        Task CreateUploadJob(ModelItem item, string sourceDirectory, string? modelType, bool moveDirectory);
        void CreateLocalConversionJob(ModelItem item, string localPath, string modelType, string? parameters);
        void CreateHuggingFaceConversionJob(ModelItem item, string modelId, string modelType, string? token, string? parameters);
    }

    /// <summary>
    /// The Upload step: the middleware registers a model folder in its hub.
    /// </summary>
    public interface IModelUploadService
    {
        event Action<ModelItem, ModelStatus>? UploadStatusChanged;
        Task ProcessJobAsync(ModelPipelineJob job, Func<ModelPipelineJob, Task> onNext, Func<ModelPipelineJob, string, Task> onError);
    }

    /// <summary>
    /// The Convert step: the middleware converts a model folder.
    /// </summary>
    public interface IModelConversionService
    {
        event Action<ModelItem, ModelStatus, string?>? ConversionStatusChanged;
        Task ProcessJobAsync(ModelPipelineJob job, Func<ModelPipelineJob, Task> onNext, Func<ModelPipelineJob, string, Task> onError);
    }
}
