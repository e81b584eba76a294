/*
 * Edits one piece of text. SubmitCommand closes with InputText and is enabled only when that text
 * is not blank, while CancelCommand closes with null so the caller can tell a cancel from a
 * submitted value.
 */
using System.Windows.Input;
using AISuperBuild.Commands;

namespace AISuperBuild.ViewModels.Dialogs;

public class EditorDialogViewModel : DialogViewModelBase<string>
{
    // 绑定到输入框的属性
    private string _inputText = "";
    /// <summary>
    /// The ?. guards a setter call made before the constructor assigns SubmitCommand.
    /// </summary>
    public string InputText { get => _inputText; set { if (SetProperty(ref _inputText, value)) ((RelayCommand)SubmitCommand)?.RaiseCanExecuteChanged(); } }
    public string ConfirmButtonText { get; set; } = "Save"; 
    public string Message { get; set; }
    public ICommand SubmitCommand { get; }
    public ICommand CancelCommand { get; }

    public EditorDialogViewModel()
    {
        Title = string.Empty;
        SubmitCommand = new RelayCommand(
            _ => Close(InputText), // 提交时关闭并返回 InputText
            _ => !string.IsNullOrWhiteSpace(InputText) // 验证非空
        );
        CancelCommand = new RelayCommand(_ => Close(null)); // 取消时关闭并返回 null
    }
}
