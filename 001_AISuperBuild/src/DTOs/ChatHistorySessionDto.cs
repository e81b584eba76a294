using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace AISuperBuild.DTOs
{
    /// <summary>
    /// 会话 DTO，用于导入/导出
    /// </summary>
    public class ChatHistorySessionDto
    {
        /// <summary>
        /// 会话 ID
        /// </summary>
        [JsonPropertyName("sid")]
        public int Id { get; set; }

        /// <summary>
        /// 会话名称
        /// </summary>
        [JsonPropertyName("name")]
        public string Name { get; set; } = string.Empty;

        /// <summary>
        /// 会话创建时间
        /// </summary>
        [JsonPropertyName("date")]
        public DateTime Date { get; set; }

        /// <summary>
        /// 会话中的消息列表
        /// </summary>
        [JsonPropertyName("messages")]
        public List<ChatHistoryMessageDto> Messages { get; set; } = new();
    }
}
