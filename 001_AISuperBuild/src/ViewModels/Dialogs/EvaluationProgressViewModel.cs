/*
 * Runs one evaluation on the service and shows its progress. LoadedCommand starts it once with
 * Request, and PollResultAsync then asks for the result every two seconds while IsProcessing is
 * true. ExecuteCancellation shares that flag and clears it to stop polling. On success the score
 * and comment are shown, OnEvaluationComplete is called, and the dialog waits for Close or View
 * Details. Start failures, server failures and cancellation close it at once with a Cancelled
 * result. Request and OnEvaluationComplete must be set before the view fires LoadedCommand.
 */
using System.Windows.Input;
using AISuperBuild.Commands;
using AISuperBuild.Helpers;
using AISuperBuild.Models.Dialogs;
using AISuperBuild.Services.Dialog;
using AISuperBuild.Services.Evaluation;
using AISuperBuildService;
using System;
using System.Text.Json;
using System.Threading.Tasks;

namespace AISuperBuild.ViewModels.Dialogs;

public class EvaluationProgressViewModel : DialogViewModelBase<EvaluationProgressDialogResult>
{
    private readonly IEvaluationService _grpcService;
    private readonly IDialogService _dialogService;

    // 核心回调
    public Action<string, string> OnEvaluationComplete { get; set; }

    // 请求参数
    public EvaluateProcessRequest? Request { get; set; }

    // UI 绑定属性
    private string _llmName = string.Empty; public string LlmName { get => _llmName; set => SetProperty(ref _llmName, value); }
    private string _embeddingName = string.Empty; public string EmbeddingName { get => _embeddingName; set => SetProperty(ref _embeddingName, value); }
    private string? _rerankerName = string.Empty; public string? RerankerName { get => _rerankerName; set => SetProperty(ref _rerankerName, value); }

    // --- 状态控制 ---
    private bool _isProcessing = true; // 默认为 true，表示刚打开就在运行
    /// <summary>
    /// This is also the loop condition of PollResultAsync, so setting it false stops polling after
    /// the current wait.
    /// </summary>
    public bool IsProcessing { get => _isProcessing; set => SetProperty(ref _isProcessing, value); }

    private bool _isCompleted; // 默认为 false
    /// <summary>
    /// Set only after a completed or finished result, together with IsProcessing false.
    /// </summary>
    public bool IsCompleted { get => _isCompleted; set => SetProperty(ref _isCompleted, value); }

    private int _score; public int Score { get => _score; set => SetProperty(ref _score, value); }

    private string _comment = string.Empty; public string Comment { get => _comment; set => SetProperty(ref _comment, value); }

    // 命令
    public ICommand CancelTaskCommand { get; } // 运行时的取消按钮
    public ICommand CloseResultCommand { get; } // 完成后的关闭按钮
    public ICommand ViewDetailsCommand { get; } // 完成后的查看按钮
    public ICommand LoadedCommand { get; }

    /// <summary>
    /// Stays null until the service returns an id, so a dialog closed before then carries no TaskId
    /// and sends no cancel request.
    /// </summary>
    private string? _currentTaskId = null;
    private bool _hasStarted = false;


    public EvaluationProgressViewModel(IDialogService dialogService, IEvaluationService grpcService)
    {
        Title = "Evaluation Progress";
        _dialogService = dialogService;
        _grpcService = grpcService;

        CancelTaskCommand = new RelayCommand(async _ => await OnAttemptCancelAsync());

        // Close and View Details return the same task id and score and differ only in Action.
        CloseResultCommand = new RelayCommand(_ =>
        {
            Close(new EvaluationProgressDialogResult
            {
                Action = ProgressDialogAction.Close,
                TaskId = _currentTaskId,
                Score = this.Score
            });
        });

        ViewDetailsCommand = new RelayCommand(_ =>
        {
            Close(new EvaluationProgressDialogResult
            {
                Action = ProgressDialogAction.ViewDetails,
                TaskId = _currentTaskId,
                Score = this.Score
            });
        });

        LoadedCommand = new RelayCommand(async _ => await StartEvaluationTaskAsync());
    }

    private async Task StartEvaluationTaskAsync()
    {
        // _hasStarted is set before the Request check, so a later Loaded event does nothing even
        // if Request was null the first time.
        if (_hasStarted) return;
        _hasStarted = true;

        if (Request == null) return;

        try
        {
            var startReply = await _grpcService.StartEvaluationAsync(Request);

            // 1. 综合判断失败条件：ID为空，或者 Status 明确是 NotFound/Failed
            // 只要满足其中之一，就认为任务启动失败
            bool isFailed =
                string.IsNullOrEmpty(startReply.Id) ||
                string.Equals(startReply.Status, "NotFound", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(startReply.Status, "Failed", StringComparison.OrdinalIgnoreCase);

            if (isFailed)
            {
                IsProcessing = false;

                // The text comes from EvaluationHelper with the code appended; for code 5 it reads
                // "<message> [error code: 5]".
                int errorCode = startReply.ErrorCode;
                string message = EvaluationHelper.GetErrorMessage(errorCode);
                string displayMessage = $"{message} [error code: {errorCode}]";

              
                Close(new EvaluationProgressDialogResult
                {
                    Action = ProgressDialogAction.Cancelled,
                    IsError = true,
                    ErrorMessage = displayMessage
                });
                return;
            }

            // The id is stored before polling so that a cancel during polling can send it to the
            // server.
            _currentTaskId = startReply.Id;
            await PollResultAsync(_currentTaskId);
        }
        catch (Exception ex)
        {
            // Any exception while starting closes as Cancelled with IsError and its message, so
            // the caller can tell the user.
            Close(new EvaluationProgressDialogResult { Action = ProgressDialogAction.Cancelled, IsError = true, ErrorMessage = ex.Message });
        }
    }

    /// <summary>
    /// 轮询任务结果
    /// </summary>
    private async Task PollResultAsync(string taskId)
    {
        // Each round waits 2000 ms before asking, so the first result is read about two seconds
        // after the start; a status that matches none of the checks below loops again.
        while (IsProcessing) // 只要还在 Processing 状态就继续轮询
        {
            await Task.Delay(2000);
            try
            {
                var resultReply = await _grpcService.GetResultAsync(taskId);
                // A cancel made during the delay or the request drops this reply.
                if (!IsProcessing) break;

                // 检查是否完成 (兼容 finished / completed)
                if (string.Equals(resultReply.Status, "completed", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(resultReply.Status, "finished", StringComparison.OrdinalIgnoreCase))
                {
                    // 1. 立即更新界面数据
                    Score = resultReply.Score;

                    // The comment is filled only for an advanced report. For example,
                    // {"method":"Advanced","comment_index":2} gives GetCommentTextByIndex(2). A
                    // simple report, invalid JSON or a non-integer index leaves the comment empty,
                    // since parse and GetInt32 errors fall into the empty catch.
                    string commentText = "";
                    if (!string.IsNullOrEmpty(resultReply.Report))
                    {
                        try
                        {
                            using var doc = JsonDocument.Parse(resultReply.Report);
                            if (doc.RootElement.TryGetProperty("method", out var m) &&
                                string.Equals(m.GetString(), "advanced", StringComparison.OrdinalIgnoreCase))
                            {
                                // commentIndex is tried first, and comment_index only when it is
                                // missing; both fill the same p.
                                if (doc.RootElement.TryGetProperty("commentIndex", out var p) ||
                                    doc.RootElement.TryGetProperty("comment_index", out p))
                                {
                                    commentText = EvaluationHelper.GetCommentTextByIndex(p.GetInt32());
                                }
                            }
                        }
                        catch (Exception)
                        {
                        }
                    }

                    Comment = commentText;
                    // The flags change before the callback so that it sees the finished state; the
                    // dialog stays open for the user's Close or View Details.
                    IsProcessing = false;
                    IsCompleted = true; 

                 
                    // A null report is passed as an empty string.
                    OnEvaluationComplete?.Invoke(taskId, resultReply.Report ?? "");

                    break;
                }

                // Cancelled on the server (e.g. by another client) ends polling without a report.
                if (string.Equals(resultReply.Status, "cancelled", StringComparison.OrdinalIgnoreCase))
                {
                    IsProcessing = false;
                    // A server-side cancel closes without IsError, like a user cancel.
                    Close(new EvaluationProgressDialogResult { Action = ProgressDialogAction.Cancelled });
                    break;
                }

                if (string.Equals(resultReply.Status, "NotFound", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(resultReply.Status, "Failed", StringComparison.OrdinalIgnoreCase))
                {
                    IsProcessing = false;

                    // Same message format as a failed start.
                    int errorCode = resultReply.ErrorCode;
                    string message = EvaluationHelper.GetErrorMessage(errorCode);
                    string displayMessage = $"{message} [error code: {errorCode}]";

                    Close(new EvaluationProgressDialogResult
                    {
                        Action = ProgressDialogAction.Cancelled,
                        IsError = true,
                        ErrorMessage = displayMessage
                    });
                    break;
                }
            }
            catch (Exception)
            {
                // 忽略网络波动，继续轮询
            }
        }
    }

    private async Task OnAttemptCancelAsync()
    {
        // Cancellation goes ahead only when the warning dialog returns true; otherwise the
        // evaluation and its polling continue untouched.
        if (await _dialogService.ShowDialogAsync<WarningDialogViewModel, bool>(viewModel =>
            {
                viewModel.Title = "Cancel the Evaluation";
                viewModel.Message = "The evaluation is not complete; if you choose to cancel, the report will not be retained..";
                viewModel.PrimaryButtonText = "Cancel";
                viewModel.IsSecondaryButtonVisible = true;
                viewModel.SecondaryButtonText = "Continue";
            }))
        {
            await ExecuteCancellation();
        }
    }

    private async Task ExecuteCancellation()
    {
        // IsProcessing is cleared first so that the loop discards any reply still arriving and
        // stops.
        IsProcessing = false;
        Comment = "Cancelling...";

        // 发送取消请求
        try
        {
            if (!string.IsNullOrEmpty(_currentTaskId))
            {
                // The cancel call is not awaited, so the dialog closes without waiting for its
                // outcome, and the catch sees only exceptions thrown before the call returns its
                // task. With no task id yet, no request is sent.
                _ = _grpcService.CancelEvaluationAsync(_currentTaskId);
            }
        }
        catch { }

        // 执行取消后关闭窗口
        Close(new EvaluationProgressDialogResult { Action = ProgressDialogAction.Cancelled });
    }
}

/// <summary>
/// Carries a single flag telling whether an export was cancelled.
/// </summary>
public class ExportProgressResult
{
    public bool IsCancelled { get; set; }
}
