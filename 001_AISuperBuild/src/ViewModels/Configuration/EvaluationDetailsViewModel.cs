/*
 * OnNavigatedTo loads one report from IEvaluationStorageService and copies it into the page
 * properties. Along the way it reduces model paths to file names, scores to whole numbers and the
 * method to Simple or Advanced. These properties raise no change notification of their own, so a
 * single OnPropertyChanged with an empty name refreshes every binding after they are set. The back
 * command navigates to EvaluationViewModel through Navigate and does nothing while Navigate is
 * unset.
 */
using AISuperBuild.Commands;
using AISuperBuild.Helpers;
using AISuperBuild.Models;
using AISuperBuild.Services.Evaluation;
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows.Input;

namespace AISuperBuild.ViewModels.Configuration;

/// <summary>
/// One stored evaluation report, opened with its id as the navigation parameter. An unknown id
/// leaves the page empty.
/// </summary>
public class EvaluationDetailsViewModel : BaseViewModel, INavigationAware, INavigationEvents
{
    private readonly IEvaluationStorageService _storageService;

    public Action<Type, object?> Navigate { get; set; }
    public ICommand NavigateBackCommand { get; }

    public string Id { get; private set; } = string.Empty;
    public string Date { get; private set; } = string.Empty;
    public string Description { get; private set; } = string.Empty;
    public string MethodText { get; private set; } = string.Empty;
    public string? LlmModel { get; private set; }
    public string? EmbeddingModel { get; private set; }
    public string? RerankerModel { get; private set; }
    public int Score { get; private set; }
    public int LlmScore { get; private set; }
    /// <summary>"--" for the simple method, which has no retrieval score.</summary>
    public string RagScore { get; private set; } = string.Empty;
    /// <summary>The recommendation for the advanced method, "--" for the simple one.</summary>
    public string CommentText { get; private set; } = string.Empty;
    public ObservableCollection<QaItemDisplay> QaItems { get; } = new();

    public EvaluationDetailsViewModel(IEvaluationStorageService storageService)
    {
        _storageService = storageService;
        NavigateBackCommand = new RelayCommand(_ => Navigate?.Invoke(typeof(EvaluationViewModel), null));
    }

    public void OnNavigatedTo(object? parameter)
    {
        if (parameter is not string id || _storageService.GetEvaluationById(id) is not { } data)
        {
            return;
        }

        // Only the method "briveria", in any letter case, counts as simple; every other value,
        // including null, is shown as advanced.
        bool simple = string.Equals(data.Method, "briveria", StringComparison.OrdinalIgnoreCase);
        Id = data.Id;
        Date = data.Date;
        Description = data.Description;
        MethodText = simple ? "Simple" : "Advanced";
        // Path.GetFileName returns null for a null path, which is why the three model properties
        // are nullable.
        LlmModel = Path.GetFileName(data.LlmPath);
        EmbeddingModel = Path.GetFileName(data.EmbeddingPath);
        RerankerModel = Path.GetFileName(data.RerankerPath);
        // The int casts drop any fraction; for example, a stored score of 87.9 would show as 87.
        Score = (int)data.Score;
        LlmScore = (int)data.LlmScore;
        RagScore = simple ? "--" : ((int)data.RagScore).ToString();
        CommentText = simple ? "--" : EvaluationHelper.GetCommentTextByIndex(data.CommentIndex);
        // Rows are numbered from 1 in list order, and only the reference's file name is shown.
        foreach (var (qa, i) in data.QaList.Select((qa, i) => (qa, i)))
        {
            QaItems.Add(new QaItemDisplay { No = i + 1, Query = qa.Query, Answer = qa.Answer, Reference = Path.GetFileName(qa.Reference), QaScore = qa.QaScore });
        }
        OnPropertyChanged(string.Empty);
    }
}
