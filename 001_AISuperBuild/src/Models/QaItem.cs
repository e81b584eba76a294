/*
 * QaItemJson maps the JSON keys qa_score, originQuestion, answer_content and reference onto
 * properties for System.Text.Json. QaItemDisplay is a plain row of the same values plus a sequence
 * number No for list display.
 */
using System.Text.Json.Serialization;

namespace AISuperBuild.Models
{
    public class QaItemJson
    {
        [JsonPropertyName("qa_score")]
        public int QaScore { get; set; }

        [JsonPropertyName("originQuestion")]
        public string Query { get; set; } = string.Empty;

        [JsonPropertyName("answer_content")]
        public string Answer { get; set; } = string.Empty;

        [JsonPropertyName("reference")]
        public string Reference { get; set; } = string.Empty;
    }

    public class QaItemDisplay
    {
        public int No { get; set; }
        public string? Query { get; set; }
        public string? Answer { get; set; }
        public string? Reference { get; set; }
        public int QaScore { get; set; }
    }

}
