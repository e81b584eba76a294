/*
 * Carries what a dataset dialog returns: whether the user confirmed, a QA file path, an evaluation
 * method, an API type, and endpoint, key and model settings for two API providers.
 */
namespace AISuperBuild.Models.Dialogs
{
    public class DatasetDialogResult
    {
        public bool Confirmed { get; set; }
        public string QaFilePath { get; set; }
        public string EvaluationMethod { get; set; }
        public string ApiType { get; set; }
        public string OpenAiEndpoint { get; set; }
        public string OpenAiKey { get; set; }
        public string OpenAiModel { get; set; }
        public string AzureEndpoint { get; set; }
        public string AzureKey { get; set; }
        public string AzureModel { get; set; }
        public string AzureApiVersion { get; set; }
    }
}
