using AISuperBuild.Commands;
using System.Windows.Input;


namespace AISuperBuild.ViewModels.Dialogs
{
    /// <summary>
    /// The result is true when the caller should switch to settings and false for cancel.
    /// </summary>
    public class NoServersFoundDialogViewModel : DialogViewModelBase<bool>
    {

        // This command closes the dialog AND tells the parent to switch tabs
        public ICommand GoToSettingsCommand { get; }

        public ICommand CancelCommand { get; }


        public NoServersFoundDialogViewModel() : base(string.Empty)
        {
            GoToSettingsCommand = new RelayCommand(_ => Close(true));
            CancelCommand = new RelayCommand(_ => Close(false));
        }

    }
}
