using System.Threading.Tasks;
using AISuperBuildService;

namespace AISuperBuild.Services.Evaluation;

/// <summary>
/// The evaluation service (002): health, start, poll and cancel of one evaluation.
/// </summary>
public interface IEvaluationService
{
    Task<bool> CheckHealthAsync();
    Task<EvaluateProcessReply> StartEvaluationAsync(EvaluateProcessRequest request);
    Task<EvaluateResultReply> GetResultAsync(string id);
    Task<EvaluateCancelReply> CancelEvaluationAsync(string id);
}
