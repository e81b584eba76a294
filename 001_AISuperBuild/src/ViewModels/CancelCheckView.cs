/*
 * Turns two bound commands into one callback supplied by the creator: Discard passes true and
 * Cancel passes false. The caller decides what each result means.
 */
using AISuperBuild.Commands;
using System;
using System.Runtime.CompilerServices;
using System.Windows.Input;

namespace AISuperBuild.ViewModels
{
    public class CancelCheckView : BaseViewModel
    {
        /// <summary>
        /// Runs once each time a command executes and is never null-checked, so the creator must
        /// supply it.
        /// </summary>
        private readonly Action<bool> _closeAction;
        public ICommand DiscardCommand { get; }
        public ICommand CancelCommand { get; }
        public CancelCheckView(Action<bool> closeAction)
        {
            _closeAction = closeAction;
            DiscardCommand = new RelayCommand(_ => Discard());
            CancelCommand = new RelayCommand(_ => Cancel());
        }
        private void Discard()
        {
            _closeAction(true);
        }
        private void Cancel()
        {
            _closeAction(false);
        }
    }
}
