using System;
using System.Windows.Input;
using AISuperBuild.Commands; // For RelayCommand
using AISuperBuild.ViewModels; // For BaseViewModel

namespace AISuperBuild.ViewModels
{
    /// <summary>
    /// ViewModel for the UserControl that handles cancellation confirmation.
    /// </summary>
    public class CancelCheckViewModel : BaseViewModel
    {
        /// <summary>
        /// The host supplies this callback, and its bool decides the outcome: true means discard
        /// the pending changes, false means only hide the prompt and keep editing.
        /// </summary>
        private readonly Action<bool> _closeAction; // Action to call to close/hide the UserControl

        public ICommand DiscardCommand { get; }
        public ICommand CancelCommand { get; }

        /// <summary>
        /// A null closeAction is not checked here and would only fail when a command runs, since
        /// Invoke is called without a null guard.
        /// </summary>
        public CancelCheckViewModel(Action<bool> closeAction)
        {
            _closeAction = closeAction;

            DiscardCommand = new RelayCommand(_ => Discard());
            CancelCommand = new RelayCommand(_ => Cancel());
        }

        private void Discard()
        {
            _closeAction.Invoke(true); // Signal the host to discard the changes
        }

        private void Cancel()
        {
            _closeAction.Invoke(false); // Signal the host to just hide this UserControl
        }
    }
}
