/*
 * Holds one assistant's display data: a name, the three model names it combines (LLM, embedding,
 * reranker), a date and two flags. IsSelected and IsAvailable go through SetProperty from
 * BaseViewModel so bound views are notified. IsSelected also calls the OnSelectionChanged callback
 * when SetProperty reports a change, which lets an owning list react to selection without
 * subscribing to each item's property events.
 */
using System;
using AISuperBuild.ViewModels;

namespace AISuperBuild.Models
{
    /// <summary>
    /// AI助手项模型类
    /// 表示AI助手的配置信息，包括名称、模型配置和可用状态
    /// </summary>
    public class AIAssistantItem : BaseViewModel
    {
        private bool _isSelected;
        private bool _isAvailable;

        /// <summary>
        /// 助手名称
        /// </summary>
        public string Name { get; set; } = string.Empty;

        /// <summary>
        /// 大语言模型名称
        /// </summary>
        public string LLM { get; set; } = string.Empty;

        /// <summary>
        /// 嵌入模型名称
        /// </summary>
        public string Embedding { get; set; } = string.Empty;

        /// <summary>
        /// 重排序模型名称
        /// </summary>
        public string Reranker { get; set; } = string.Empty;

        /// <summary>
        /// 是否被选中（用于列表选择）
        /// </summary>
        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                // The callback fires only when SetProperty returns true, so assigning the value
                // the item already has does not notify the listener.
                if (SetProperty(ref _isSelected, value))
                {
                    OnSelectionChanged?.Invoke();
                }
            }
        }

        /// <summary>
        /// 创建日期
        /// </summary>
        public DateTime Date { get; set; }

        /// <summary>
        /// 是否可用状态
        /// </summary>
        public bool IsAvailable
        {
            get => _isAvailable;
            set => SetProperty(ref _isAvailable, value);
        }

        /// <summary>
        /// 选中状态改变事件，用于外部监听和响应助手选择状态的变化
        /// </summary>
        public Action? OnSelectionChanged { get; set; }
    }
}
