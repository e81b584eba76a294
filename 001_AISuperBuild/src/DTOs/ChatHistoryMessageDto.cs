using System;

namespace AISuperBuild.DTOs
{
    /// <summary>
    /// 会话中的一条消息 (keys matched case-insensitively: sender, text, timestamp, queryType, attachedFilesJson)
    /// </summary>
    public class ChatHistoryMessageDto
    {
        public string Sender { get; set; } = string.Empty;

        public string Text { get; set; } = string.Empty;

        public DateTime Timestamp { get; set; }

        public string QueryType { get; set; } = string.Empty;

        /// <summary>
        /// A JSON array of file paths, held as a string.
        /// </summary>
        public string? AttachedFilesJson { get; set; }
    }
}
