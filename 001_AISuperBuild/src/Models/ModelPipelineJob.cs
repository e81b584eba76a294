/*
 * Bundles a target model with a queue of pipeline steps, a parameter dictionary and an optional
 * completion source that a caller can await.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace AISuperBuild.Models
{
    public class ModelPipelineJob
    {
        public ModelItem TargetModel { get; }
        public Queue<ModelPipelineStep> Steps { get; }
        public Dictionary<string, object> Parameters { get; }
        public TaskCompletionSource<bool>? CompletionSource { get; }

        public ModelPipelineJob(ModelItem model, IEnumerable<ModelPipelineStep> steps, Dictionary<string, object>? parameters = null, TaskCompletionSource<bool>? completionSource = null)
        {
            TargetModel = model;
            // The steps are copied into a new queue, so dequeuing them leaves the caller's
            // sequence untouched.
            Steps = new Queue<ModelPipelineStep>(steps);
            // A null parameters argument becomes an empty dictionary.
            Parameters = parameters ?? new Dictionary<string, object>();
            CompletionSource = completionSource;
        }
    }
}
