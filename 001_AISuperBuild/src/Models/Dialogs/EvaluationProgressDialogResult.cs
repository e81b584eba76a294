/*
 * Reports which action the user picked in an evaluation progress dialog, together with an optional
 * task id, a score and any error details.
 */
namespace AISuperBuild.Models.Dialogs
{
    public enum ProgressDialogAction
    {
        KeepRunning,
        Reset,
        Stop,
        Close,
        ViewDetails,
        Cancelled
    }

    public class EvaluationProgressDialogResult
    {
        public ProgressDialogAction Action { get; set; }
        public string? TaskId { get; set; }
        
        public int Score { get; set; }
        public bool IsError { get; set; }
        public string? ErrorMessage { get; set; }
    }
}
