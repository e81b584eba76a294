/*
 * Offers a fixed list of two model names with the first preselected. Confirm closes with true and
 * Cancel with false, so the chosen name is not part of the result and stays on SelectedModel.
 */
using AISuperBuild.Commands;
using System.Windows.Input;

namespace AISuperBuild.ViewModels.Dialogs;

internal class DownloadVLMDialogViewModel : DialogViewModelBase<bool>
{
    private string _message = "";

    public string Message { get => _message; set => SetProperty(ref _message, value); }
    /// <summary>
    /// Filled once in the constructor and not changed anywhere else in this class.
    /// </summary>
    public System.Collections.ObjectModel.ObservableCollection<string> AvailableModels { get; } = new();
    private string _selectedModel = "";

    public string SelectedModel
    {
        get => _selectedModel; set => SetProperty(ref _selectedModel, value);
    }

    public ICommand ConfirmCommand { get; }
    public ICommand CancelCommand { get; }



    public DownloadVLMDialogViewModel()
    {
        Title = string.Empty;
        // 初始化列表
        AvailableModels.Add("Qwen2.5-VL-7B-Instruct-int4-ov");
        AvailableModels.Add("Phi-3.5-vision-instruct-int4-ov");

        // 默认选中第一个
        if (AvailableModels.Count > 0)
        {
            SelectedModel = AvailableModels[0];
        }

        ConfirmCommand = new RelayCommand(_ => Close(true));
        CancelCommand = new RelayCommand(_ => Close(false));
    }
}
