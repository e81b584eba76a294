/*
 * Plain data bag for usage bookkeeping: accumulated minutes, feedback-prompt flags tied to a
 * recorded local version, the last prompt time and update-snooze settings; it has no logic.
 */
using System;
namespace AISuperBuild.Models
{
    public class AppUsageState
    {
        public double AccumulatedMinutes { get; set; }
        public bool HasShownFeedbackForCurrentVersion { get; set; }
        public string LastRecordedLocalVersion { get; set; } = string.Empty;
        public DateTime? LastPromptTime { get; set; }

        public bool IsUpdateSnoozed { get; set; }
        public int UpdateSnoozeMinutes { get; set; }
        public string? SnoozedTargetVersion { get; set; }
    }
}
