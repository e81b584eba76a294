/*
 * Wraps a ModelItem as a row in a download list and derives the name, card URL, download URL and a
 * display type from the wrapped ModelInfo. Status, ProgressPercentage and StatusMessage raise
 * change notifications through SetProperty. Progress changes are also copied onto the source
 * ModelItem, so views bound to either object show the same percentage. A new item starts in the
 * Queued state.
 */
using AISuperBuild.ViewModels;

namespace AISuperBuild.Models
{

    /// <summary>
    /// 下载项模型类
    /// 表示下载项（用于显示在下载管理界面），继承自BaseViewModel
    /// </summary>
    public class DownloadItem : BaseViewModel
    {
        private DownloadStatus _status;
        private int _progressPercentage;

        /// <summary>
        /// 源模型项，包含模型的详细信息
        /// </summary>
        public ModelItem SourceModelItem { get; }

        /// <summary>
        /// 模型名称
        /// </summary>
        public string ModelName => SourceModelItem.ModelInfo.FullName ?? "Unknown";

        /// <summary>
        /// 模型类型
        /// </summary>
        public string ModelType { get; }

        /// <summary>
        /// 模型卡片URL，用于在线查看模型详情
        /// </summary>
        public string ModelCardUrl => SourceModelItem.ModelInfo.DownloadLink + "/tree/" + SourceModelItem.ModelInfo.CommitId;

        /// <summary>
        /// 模型下载链接
        /// </summary>
        public string ModelUrl => SourceModelItem.ModelInfo.DownloadLink ?? string.Empty;
        
        /// <summary>
        /// 下载状态
        /// 包括：未开始、正在下载、下载完成、下载失败等状态
        /// </summary>
        public DownloadStatus Status
        {
            get => _status;
            set => SetProperty(ref _status, value);
        }

        /// <summary>
        /// 下载进度百分比（0-100）
        /// </summary>
        public int ProgressPercentage
        {
            get => _progressPercentage;
            set
            {
                if (SetProperty(ref _progressPercentage, value))
                {
                    // Mirrors the new percentage onto the wrapped ModelItem only when SetProperty
                    // reports a change, so repeated identical progress reports are not pushed
                    // twice.
                    SourceModelItem.Progress = value;
                }
            }
        }

        /// <summary>
        /// 状态消息，用于显示详细的下载状态信息
        /// </summary>
        public string StatusMessage
        {
            get => _statusMessage;
            set => SetProperty(ref _statusMessage, value);
        }

        
        private string _statusMessage = string.Empty;
        /// <summary>
        /// 初始化下载项的新实例
        /// </summary>
        public DownloadItem(ModelItem sourceModelItem)
        {
            SourceModelItem = sourceModelItem;
            Status = DownloadStatus.Queued;
            // The type label is computed once here, so later changes to ModelInfo.ModelType do not
            // update it.
            ModelType = MapModelType(sourceModelItem.ModelInfo.ModelType);
        }

        private string MapModelType(string modelType)
        {
            // Maps the raw type string to a label. For example, "embedding_model" becomes
            // "Embedding". Any other string, including null or a different casing such as
            // "Chat_Model", falls through to "Unknown Model".
            return modelType switch
            {
                "ranker_model" => "Reranker",
                "embedding_model" => "Embedding",
                "chat_model" => "LLM",
                _ => "Unknown Model"
            };
        }
    }
}
