using System;
using System.Collections.Generic;

namespace AISuperBuild.Models
{
    /// <summary>
    /// 聊天消息模型类
    /// 表示聊天会话中的单条消息，包括消息内容、发送者、时间戳和附件文件
    /// </summary>
    public class ChatMessage : BaseModel
    {
        /// <summary>
        /// These three fields start as null, not empty. Only QueryType, Role and Content notify on
        /// change. Timestamp and AttachedFiles do not.
        /// </summary>
        private string _queryType;
        private string _role;
        private string _content;

        /// <summary>
        /// 查询类型
        /// 如：Normal Query;Fast Codebase Query;Deep Codebase Query;File Query;Deep Query	
        /// </summary>
        public string QueryType
        {
            get => _queryType;
            set => SetProperty(ref _queryType, value);
        }

        /// <summary>
        /// 消息角色，如"User"、"Assistant"等
        /// </summary>
        public string Role
        {
            get => _role;
            set => SetProperty(ref _role, value);
        }

        /// <summary>
        /// 消息内容
        /// </summary>
        public string Content
        {
            get => _content;
            set => SetProperty(ref _content, value);
        }

        /// <summary>
        /// 消息时间戳
        /// </summary>
        public DateTime Timestamp { get; set; }

        /// <summary>
        /// 附件文件列表
        /// </summary>
        public List<string> AttachedFiles { get; set; } = new List<string>();
    }
}
