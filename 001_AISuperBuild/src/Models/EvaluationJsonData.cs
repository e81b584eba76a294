/*
 * Maps a stored evaluation report to snake_case JSON keys through JsonPropertyName, so
 * System.Text.Json reads and writes those names whatever the C# property names are.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace AISuperBuild.Models
{
    /// <summary>
    /// A stored evaluation report: the service's report JSON plus id, date and description.
    /// </summary>
    public class EvaluationJsonData
    {
        [JsonPropertyName("id")]
        public string Id { get; set; } = string.Empty;

        /// <summary>
        /// The date is kept as the text found in the file and is not parsed here.
        /// </summary>
        [JsonPropertyName("date")]
        public string Date { get; set; } = string.Empty;

        [JsonPropertyName("description")]
        public string Description { get; set; } = string.Empty;

        [JsonPropertyName("method")]
        public string Method { get; set; } = string.Empty;

        /// <summary>
        /// A missing score or comment_index reads as 0 and a missing string stays empty, because
        /// deserialization leaves the initial values in place.
        /// </summary>
        [JsonPropertyName("score")]
        public double Score { get; set; }

        [JsonPropertyName("llm_score")]
        public double LlmScore { get; set; }

        [JsonPropertyName("rag_score")]
        public double RagScore { get; set; }

        [JsonPropertyName("comment_index")]
        public int CommentIndex { get; set; }

        [JsonPropertyName("llm")]
        public string LlmPath { get; set; } = string.Empty;

        [JsonPropertyName("embedding")]
        public string EmbeddingPath { get; set; } = string.Empty;

        [JsonPropertyName("reranker")]
        public string RerankerPath { get; set; } = string.Empty;

        /// <summary>
        /// Starts as an empty list, so a report without qalist never gives null.
        /// </summary>
        [JsonPropertyName("qalist")]
        public List<QaItemJson> QaList { get; set; } = new();
    }
}
