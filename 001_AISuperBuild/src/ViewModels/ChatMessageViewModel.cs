/*
 * Represents one chat message for binding: its role, content, model name, star flag and list of
 * references, with each settable value going through SetProperty. Three commands act on the
 * message: toggling the star, copying the content to the clipboard, and opening a file path passed
 * as the command parameter. Errors while copying are swallowed silently, while errors when opening
 * a file are shown to the user in an error dialog.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Input;
using AISuperBuild.Commands;
using AISuperBuild.Models.Chat;

namespace AISuperBuild.ViewModels
{
    /// <summary>
    /// 單則聊天訊息的 ViewModel
    /// </summary>
    public class ChatMessageViewModel : BaseViewModel
    {
        private bool _isStarred;
        public bool IsStarred
        {
            get => _isStarred;
            set => SetProperty(ref _isStarred, value);
        }
        private string _modelName = "";
        public string ModelName
        {
            get => _modelName;
            set => SetProperty(ref _modelName, value);
        }

        /// <summary>
        /// Role is fixed at construction, while content, model name and star state can change
        /// afterwards.
        /// </summary>
        public string Role { get; }
        private string _content = "";
        public string Content
        {
            get => _content;
            set => SetProperty(ref _content, value);
        }

        /// <summary>
        /// Starts empty and is filled by callers; the collection instance itself is never replaced.
        /// </summary>
        public ObservableCollection<ReferenceInfo> References { get; }
            = new ObservableCollection<ReferenceInfo>();

        // ====== 訊息層級指令 ======
        public ICommand ToggleStarCommand { get; }
        public ICommand CopyCommand { get; }
        public ICommand OpenFileCommand { get; }

        public ChatMessageViewModel(string role, string content, string modelName = "")
        {
            Role = role;
            Content = content;
            ModelName = modelName;
            ToggleStarCommand = new RelayCommand(_ => ToggleStar());
            CopyCommand = new RelayCommand(_ => CopyContentToClipboard());
            
            // Unlike the other commands, OpenFile takes the command parameter directly, so it acts
            // only when the view passes a non-empty string as the parameter.
            OpenFileCommand = new RelayCommand(OpenFile);
        }

        /// <summary>
        /// Copies the content of the chat to the system clipboard.
        /// </summary>
        /// <remarks>This method attempts to place the current value of the <see cref="Content"/> property
        /// onto the clipboard. If the operation fails (e.g., due to a clipboard access issue), the exception is caught
        /// and ignored.</remarks>
        private void CopyContentToClipboard()
        {
            try
            {
                Clipboard.SetText(Content);
            }
            catch (Exception)
            {
                // 處理剪貼簿寫入時可能發生的錯誤（例如被其他程式鎖定）
            }
        }

        public void UpdateContent(string newContent)
        {
            Content = newContent;
            // 因為實作了 INotifyPropertyChanged，UI 會自動收到通知
        }
        private void ToggleStar() => IsStarred = !IsStarred;

        private void OpenFile(object parameter)
        {
            // A null parameter, an empty string or any parameter that is not a string is ignored
            // without a dialog.
            if (parameter is string filePath && !string.IsNullOrEmpty(filePath))
            {
                // UseShellExecute lets the operating system choose the program registered for the
                // file's extension instead of running the path as an executable.
                try
                {
                    // 使用預設程式開啟檔案 (判讀副檔名)
                    Process.Start(new ProcessStartInfo(filePath) { UseShellExecute = true });
                }
                catch (Exception ex)
                {
                    MessageBox.Show($"Could not open file：{filePath}\n：{ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }
    }
}
