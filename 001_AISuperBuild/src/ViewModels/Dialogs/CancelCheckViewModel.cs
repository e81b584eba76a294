/*
 * Backs a discard-or-keep prompt with no text of its own. DiscardCommand closes with true and
 * CancelCommand with false.
 */
using AISuperBuild.Commands;
using System.Windows.Input;

namespace AISuperBuild.ViewModels.Dialogs
{
    public class CancelCheckViewModel : DialogViewModelBase<bool>
    {
        public ICommand DiscardCommand { get; }
        public ICommand CancelCommand { get; }

        public CancelCheckViewModel() : base(string.Empty)
        {
            DiscardCommand = new RelayCommand(_ => Close(true));
            CancelCommand = new RelayCommand(_ => Close(false));
        }
    }
}
