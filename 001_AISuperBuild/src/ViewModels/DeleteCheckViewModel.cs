/*
 * Backs a delete confirmation dialog. It builds the prompt from the item name, and both buttons
 * call one callback, passing true to delete and false to cancel.
 */
using System;
using System.Windows.Input;
using AISuperBuild.Commands;

namespace AISuperBuild.ViewModels
{
    public class DeleteCheckViewModel
    {
        private readonly Action<bool>? _closeAction;

        public string DeletionMessage { get; }
        public ICommand DeleteCommand { get; }
        public ICommand CancelCommand { get; }

        public DeleteCheckViewModel(string itemName, Action<bool>? closeAction)
        {
            _closeAction = closeAction;
            DeletionMessage = $"This will delete \"{itemName}\".";

            DeleteCommand = new RelayCommand(_ => CloseDialog(true));
            CancelCommand = new RelayCommand(_ => CloseDialog(false));
        }

        private void CloseDialog(bool result)
        {
            // With no callback, both commands do nothing.
            _closeAction?.Invoke(result);
        }
    }
}
