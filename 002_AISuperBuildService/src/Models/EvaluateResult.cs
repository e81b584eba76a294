namespace AISuperBuildService.Models
{
    // Averages of the engine's result sheet; NaN when missing.
    public class EvaluateResult
    {
        public double recall_by_content { get; set; }
        public double recall_by_token { get; set; }
        public double accuracy_by_answer { get; set; }
        public double faithfulness_by_answer { get; set; }
    }
}
