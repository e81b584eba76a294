/*
 * Declares the store of evaluation reports: listing them all, looking one up by id with a nullable
 * result, saving a service result with a description, editing that description and deleting.
 */
using System.Collections.Generic;
using AISuperBuild.Models;

namespace AISuperBuild.Services.Evaluation;

/// <summary>
/// The stored evaluation reports, one evaluate_{id}.json each.
/// </summary>
public interface IEvaluationStorageService
{
    IEnumerable<EvaluationJsonData> GetAllEvaluations();
    EvaluationJsonData? GetEvaluationById(string id);
    string SaveEvaluationResult(string originalId, string serviceJson, string description);
    void UpdateDescription(string id, string newDescription);
    void DeleteEvaluation(string id);
}
