/*
 * Backs a warning dialog whose message, highlighted text, button labels and second-button
 * visibility are bindable properties set before it is shown. Each setter raises its change notice
 * through SetProperty. The primary command closes with true and the secondary one with false.
 */
using AISuperBuild.Commands;
using System.Windows.Input;

namespace AISuperBuild.ViewModels.Dialogs
{
    /// <summary>
    /// Warning with a primary button (closes with true) and an optional secondary one (false).
    /// </summary>
    public class WarningDialogViewModel : DialogViewModelBase<bool>
    {
        private string _message = string.Empty;
        private string _messageHighlight = string.Empty;
        private string _primaryButtonText = "OK";
        private string _secondaryButtonText = "Cancel";
        /// <summary>
        /// Both buttons show by default; a caller hides the second one by setting this to false.
        /// </summary>
        private bool _isSecondaryButtonVisible = true;

        public string Message { get => _message; set => SetProperty(ref _message, value); }
        public string MessageHighlight { get => _messageHighlight; set => SetProperty(ref _messageHighlight, value); }
        public string PrimaryButtonText { get => _primaryButtonText; set => SetProperty(ref _primaryButtonText, value); }
        public string SecondaryButtonText { get => _secondaryButtonText; set => SetProperty(ref _secondaryButtonText, value); }
        public bool IsSecondaryButtonVisible { get => _isSecondaryButtonVisible; set => SetProperty(ref _isSecondaryButtonVisible, value); }

        public ICommand PrimaryCommand { get; }
        public ICommand SecondaryCommand { get; }

        /// <summary>
        /// The title starts empty, so the caller supplies it.
        /// </summary>
        public WarningDialogViewModel() : base(string.Empty)
        {
            PrimaryCommand = new RelayCommand(_ => Close(true));
            SecondaryCommand = new RelayCommand(_ => Close(false));
        }
    }
}
