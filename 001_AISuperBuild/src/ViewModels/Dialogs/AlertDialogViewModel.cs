/*
 * Backs a one-button alert. Message is the shown text and notifies on change, and OkCommand closes
 * the dialog with a true result.
 */
using AISuperBuild.Commands;
using System.Windows.Input;

namespace AISuperBuild.ViewModels.Dialogs
{
    public class AlertDialogViewModel : DialogViewModelBase<bool>
    {
        private string _message = string.Empty;
        public string Message
        {
            get => _message;
            set => SetProperty(ref _message, value);
        }

        public ICommand OkCommand { get; }

        public AlertDialogViewModel() : base(string.Empty)
        {
            OkCommand = new RelayCommand(_ => Close(true));
        }
    }
}
