/*
 * Backs a confirm-or-cancel prompt with a message and a separate highlight fragment, both
 * notifying on change. ConfirmCommand closes with true and CancelCommand with false.
 */
using AISuperBuild.Commands;
using System.Windows.Input;

namespace AISuperBuild.ViewModels.Dialogs
{
    public class ConfirmDialogViewModel : DialogViewModelBase<bool>
    {
        private string _message = "";
        public string Message
        {
            get => _message;
            set => SetProperty(ref _message, value);
        }

        private string _messageHighlight = "";
        public string MessageHighlight
        {
            get => _messageHighlight;
            set => SetProperty(ref _messageHighlight, value);
        }

        /// <summary>
        /// Caption for the confirm button. It is a plain property that bypasses SetProperty, so set
        /// it before the dialog is shown.
        /// </summary>
        public string ConfirmText { get; set; } = "OK";

        public ICommand ConfirmCommand { get; }
        public ICommand CancelCommand { get; }

        public ConfirmDialogViewModel() : base(string.Empty)
        {
            ConfirmCommand = new RelayCommand(_ => Close(true));
            CancelCommand = new RelayCommand(_ => Close(false));
        }
    }
}
