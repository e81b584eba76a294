using System.ComponentModel;
using AISuperBuild.Models;
using AISuperBuild.Models.Responses;

namespace AISuperBuild.Services.ModelService
{
    /// <summary>
    /// The model list (configured models, installed or to download, and placeholders of running
    /// jobs) and the set of models the active assistant uses. PropertyChanged with the name
    /// GetAllModels signals a changed list.
    /// </summary>
    public interface IModelService : INotifyPropertyChanged
    {
        event Action? ActiveModelsChanged;
        IEnumerable<ModelItem> GetAllModels();
        void RetryDownload(ModelItem item);
        void CancelOperation(ModelItem item);
        void RemoveLocalModel(ModelItem item);
        Task RemoveModelAsync(ModelItem item);
        MissingModelsResponse GetMissingModels(string modelsAbsPath, IEnumerable<string> requiredModels);
        void UpdateActiveModels(IEnumerable<string> activeModels);
        bool IsModelActive(string modelFullName);
        ModelItem CreatePlaceholderModel(string folderName, string modelType, string? sourcePathOrId = null);
    }

    /// <summary>
    /// The Download step of a pipeline job: the middleware fetches the model into the local hub.
    /// </summary>
    public interface IModelDownloadService
    {
        event Action<ModelItem, int>? DownloadProgressChanged;
        event Action<ModelItem, ModelStatus>? DownloadStatusChanged;
        Task ProcessJobAsync(ModelPipelineJob job, Func<ModelPipelineJob, Task> onNext, Func<ModelPipelineJob, string, Task> onError);
    }
}
