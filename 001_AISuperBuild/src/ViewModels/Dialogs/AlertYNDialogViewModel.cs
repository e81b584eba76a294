/*
 * Backs a two-choice prompt whose message and button captions are bindable and notify on change.
 * The captions default to Yes and No. YesCommand closes the dialog with true and NoCommand with
 * false, so a caller can branch on the boolean result.
 */
using AISuperBuild.Commands;
using System.Windows.Input;

namespace AISuperBuild.ViewModels.Dialogs
{
    public class AlertYNDialogViewModel : DialogViewModelBase<bool>
    {
        private string _message = string.Empty;
        private string _yesButtonText = "Yes";
        private string _noButtonText = "No";

        public string Message
        {
            get => _message;
            set => SetProperty(ref _message, value);
        }
        public string YesButtonText
        {
            get => _yesButtonText;
            set => SetProperty(ref _yesButtonText, value);
        }
        public string NoButtonText
        {
            get => _noButtonText;
            set => SetProperty(ref _noButtonText, value);
        }

        public ICommand YesCommand { get; }
        public ICommand NoCommand { get; }

        public AlertYNDialogViewModel() : base(string.Empty)
        {
            YesCommand = new RelayCommand(_ => Close(true));
            NoCommand = new RelayCommand(_ => Close(false));
        }
    }
}
