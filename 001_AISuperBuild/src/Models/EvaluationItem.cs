/*
 * Bindable row for one evaluation run: an identifier, the three model names used, the method, a
 * description, a status text and an integer score. Status, Score, Description and IsSelected
 * notify through SetProperty. IsSelected also invokes OnSelectionChanged on a real change, so the
 * owning list can react to selection.
 */
using AISuperBuild.ViewModels;
using System;

namespace AISuperBuild.Models
{
    public class EvaluationItem : BaseViewModel
    {
        private bool _isSelected;
        /// <summary>
        /// _status is null until assigned, unlike _description, which starts empty.
        /// </summary>
        private string _status;
        private int _score;

        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                // The callback is invoked only when SetProperty returns true, so re-assigning the
                // current value stays silent.
                if (SetProperty(ref _isSelected, value))
                {
                    OnSelectionChanged?.Invoke();
                }
            }
        }

        /// <summary>
        /// 唯一标识
        /// </summary>
        public string? Id { get; set; }

        /// <summary>
        /// 状态, 如：排队中...、评测完成、评测中...
        /// </summary>
        public string Status
        {
            get => _status;
            set => SetProperty(ref _status, value);
        }

        /// <summary>
        /// 分数，如：85、90等
        /// </summary>
        public int Score
        {
            get => _score;
            set => SetProperty(ref _score, value);
        }

        /// <summary>
        /// LLM模型
        /// </summary>
        public string? LlmModel { get; set; }

        /// <summary>
        /// 嵌入模型
        /// </summary>
        public string? EmbeddingModel { get; set; }

        /// <summary>
        /// 重排模型
        /// </summary>
        public string? RerankerModel { get; set; }
        /// <summary>
        /// 描述
        /// </summary>
        private string _description = string.Empty;
        public string Description
        {
            get => _description;
            set => SetProperty(ref _description, value);
        }

        /// <summary>
        /// 评测方法
        /// </summary>
        public string? EvaluationMethod { get; set; }

        /// <summary>
        /// 选中状态改变事件，用于外部监听和响应选择状态的变化
        /// </summary>
        public Action? OnSelectionChanged { get; set; }

    }
}
