/*
 * Backs a single-button confirmation whose ConfirmCommand closes with true. Message is a plain
 * property, so set it before the dialog is displayed.
 */
using AISuperBuild.Commands;
using System.Windows.Input;

namespace AISuperBuild.ViewModels.Dialogs
{
    public class ConfirmYDialogViewModel : DialogViewModelBase<bool>
    {
        public string Message { get; set; } = string.Empty;
        public ICommand ConfirmCommand { get; }

        public ConfirmYDialogViewModel() : base("Message")
        {
            ConfirmCommand = new RelayCommand(_ => Close(true));
        }
    }
}
