/*
 * Runs the conversion step of a model pipeline job. It takes the model path that an earlier step
 * or the job's creator put into the job parameters, asks the client to convert it with optional
 * parameter text, and then hands the job to onNext. Any failure, including a missing path or a
 * non-empty reply message, is reported through ConversionStatusChanged with ConvertFailed, then to
 * onError with a message naming the model.
 */
using AISuperBuild.Models;
using AISuperBuild.Services.ClientService;
using System;
using System.IO;
using System.Threading.Tasks;

namespace AISuperBuild.Services.Model
{
    public class ModelConversionService : IModelConversionService
    {
        private readonly IClient _clientService;

        public event Action<ModelItem, ModelStatus, string?>? ConversionStatusChanged;

        public ModelConversionService(IClient clientService)
        {
            _clientService = clientService;
        }

        public async Task ProcessJobAsync(ModelPipelineJob job, Func<ModelPipelineJob, Task> onNext, Func<ModelPipelineJob, string, Task> onError)
        {
            var item = job.TargetModel;

            try
            {
                // This service expects LocalModelPath to be set by the previous step
                if (!job.Parameters.TryGetValue("LocalModelPath", out var pathObj) || !(pathObj is string localPath) || string.IsNullOrEmpty(localPath))
                {
                    throw new InvalidDataException("LocalModelPath parameter is missing for the conversion step.");
                }

                // Null when the key is absent or holds a non-string value; the client then
                // receives null.
                var parameters = job.Parameters.GetValueOrDefault("Parameters") as string;

                ConversionStatusChanged?.Invoke(item, ModelStatus.Converting, null);
                var response = await _clientService.ConvertModelAsync(localPath, parameters);
                // A non-empty Message is read as a failure. onNext runs inside the same try, so an
                // exception thrown by a later step also lands in the catch below.
                if (!string.IsNullOrEmpty(response.Message))
                    throw new Exception("Conversion failed: " + response.Message);
                
                // Success, dispatch the next step
                await onNext(job);
            }
            catch (Exception ex)
            {
                var failureMessage = $"Conversion failed for {item.ModelInfo.FullName}: {ex.Message}";
                
                ConversionStatusChanged?.Invoke(item, ModelStatus.ConvertFailed, ex.Message);

                await onError(job, failureMessage);
            }
        }
    }
}
