/*
 * Asks for the password used to decrypt an import. SubmitCommand is enabled only while Password is
 * non-empty and returns it; CancelCommand returns null.
 */
using System.Windows.Input;
using AISuperBuild.Commands;

namespace AISuperBuild.ViewModels.Dialogs
{
    public class ImportPasswordDialogViewModel : DialogViewModelBase<string>
    {
        private string _password = string.Empty;
        public string Password
        {
            get => _password;
            set
            {
                // The refresh runs only on a real change and makes the view check the Submit
                // condition again.
                if (SetProperty(ref _password, value))
                {
                    (SubmitCommand as RelayCommand)?.RaiseCanExecuteChanged();
                }
            }
        }

        public ICommand SubmitCommand { get; }
        public ICommand CancelCommand { get; }

        public ImportPasswordDialogViewModel() : base("Enter Decryption Password")
        {
            SubmitCommand = new RelayCommand(_ => Close(Password), _ => !string.IsNullOrEmpty(Password));
            CancelCommand = new RelayCommand(_ => Close(null));
        }
    }
}
