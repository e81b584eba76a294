using System;

namespace AISuperBuild.Models
{
    /// <summary>
    /// Model representing a complete set of application parameter settings that can be saved ("Parameter Settings Profile").
    /// </summary>
    public class ParameterProfile
    {
        public string ChunkStrategySelectedMode { get; set; }

        /// <summary>
        /// Counts such as chunk size, top-K, tokens and reference limits are held as doubles, so
        /// whole numbers like 120 or 1024 are stored as 120.0 and 1024.0.
        /// </summary>
        public double ChunkSizeValue { get; set; }

        public bool IsAdvancedParsing { get; set; }

        public string KnowledgeBaseUsageSelectedMode { get; set; } // e.g., "Hybrid"

        public double RetrieverTopKValue { get; set; }

        public double RerankerTopKValue { get; set; }

        public double RerankerThresholdValue { get; set; }

        public string SystemPromptText { get; set; }

        public double MaxTokenValue { get; set; }

        public double TemperatureValue { get; set; }

        public bool IsCollectMetricsEnabled { get; set; }

        public double MaxNumReferencesValue { get; set; }

        public double ReferenceThresholdValue { get; set; } // e.g., 0.1

        public double StreamingBatchSizeValue { get; set; }

         public double InputPromptSafetyThresholdValue { get; set; } // e.g., 0.75

        /// <summary>
        /// This is displayed as the Date Modified column.
        /// </summary>
        public DateTime Date { get; set; } // Timestamp for when the profile was saved

    }
}
