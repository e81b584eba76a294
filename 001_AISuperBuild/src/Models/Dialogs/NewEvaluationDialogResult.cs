/*
 * Holds the choices from a new-evaluation dialog. The strings start empty and the method starts as
 * "Simple", so a freshly built result has no null strings.
 */
namespace AISuperBuild.Models.Dialogs
{
    public class NewEvaluationDialogResult
    {
        public bool Confirmed { get; set; }
        public string SelectedLlm { get; set; } = string.Empty;
        public string SelectedEmbedding { get; set; } = string.Empty;
        public string SelectedReranker { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
        public string EvaluationMethod { get; set; } = "Simple";
    }
}
