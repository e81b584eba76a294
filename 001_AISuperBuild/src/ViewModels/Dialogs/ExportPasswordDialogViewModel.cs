/*
 * Collects and checks a new password for encrypting an export, and returns it as the dialog
 * result. Each edit to Password or ConfirmPassword reruns ValidatePassword, which sets both error
 * texts and IsValid and then refreshes SubmitCommand so its enabled state follows IsValid. Submit
 * closes the dialog with the password, and Cancel closes it with null.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Input;
using AISuperBuild.Commands;

namespace AISuperBuild.ViewModels.Dialogs
{
    public class ExportPasswordDialogViewModel : DialogViewModelBase<string>
    {
        private string _password = string.Empty;
        public string Password
        {
            get => _password;
            set
            {
                // Validation and the command refresh run only when SetProperty reports that the
                // value changed.
                if (SetProperty(ref _password, value))
                {
                    ValidatePassword();
                    (SubmitCommand as RelayCommand)?.RaiseCanExecuteChanged();
                }
            }
        }

        private string _confirmPassword = string.Empty;
        public string ConfirmPassword
        {
            get => _confirmPassword;
            set
            {
                if (SetProperty(ref _confirmPassword, value))
                {
                    ValidatePassword();
                    (SubmitCommand as RelayCommand)?.RaiseCanExecuteChanged();
                }
            }
        }

        private string? _passwordRuleError;
        public string? PasswordRuleError
        {
            get => _passwordRuleError;
            set => SetProperty(ref _passwordRuleError, value);
        }

        private string? _confirmError;
        public string? ConfirmError
        {
            get => _confirmError;
            set => SetProperty(ref _confirmError, value);
        }

        private string _errorMessage = string.Empty;
        public string ErrorMessage
        {
            get => _errorMessage;
            set => SetProperty(ref _errorMessage, value);
        }

        public ICommand SubmitCommand { get; }
        public ICommand CancelCommand { get; }

        public ExportPasswordDialogViewModel() : base("Set Export Encryption Password")
        {
            // Submit can fire only while IsValid is true, and its result is the Password string as
            // typed.
            SubmitCommand = new RelayCommand(_ => Close(Password), _ => IsValid);
            // A null result means the user backed out, and the export flow stops on a null or
            // empty password.
            CancelCommand = new RelayCommand(_ => Close(null));
        }

        private bool _isValid;
        public bool IsValid
        {
            get => _isValid;
            set => SetProperty(ref _isValid, value);
        }

        /// <summary>
        /// Clears both error texts and IsValid at the start of every call, so an error from an
        /// earlier keystroke never remains.
        /// </summary>
        private void ValidatePassword()
        {
            PasswordRuleError = null;
            ConfirmError = null;
            IsValid = false;

            // 1. Password Rules Check
            if (!string.IsNullOrEmpty(Password))
            {
                // Every failed rule is collected instead of stopping at the first one. For
                // example, "abcdef1!" fails length (8 < 12) and uppercase, which gives "Missing:
                // 12+ chars, uppercase".
                var failedRules = new List<string>();
                if (Password.Length < 12) failedRules.Add("12+ chars");
                if (!Regex.IsMatch(Password, @"[A-Z]")) failedRules.Add("uppercase");
                if (!Regex.IsMatch(Password, @"[a-z]")) failedRules.Add("lowercase");
                if (!Regex.IsMatch(Password, @"[0-9]")) failedRules.Add("number");
                // Any character that is not an ASCII letter or digit counts as a symbol, including
                // a space or an accented letter. The uppercase and lowercase checks accept only
                // ASCII A-Z and a-z.
                if (!Regex.IsMatch(Password, @"[^a-zA-Z0-9]")) failedRules.Add("symbol");

                if (failedRules.Any())
                {
                    PasswordRuleError = "Missing: " + string.Join(", ", failedRules);
                }
            }

            // 2. Match Check
            if (!string.IsNullOrEmpty(ConfirmPassword) && Password != ConfirmPassword)
            {
                // No mismatch is reported while ConfirmPassword is empty. IsValid below still
                // stays false in that case, because it needs both fields to be non-empty and
                // equal.
                ConfirmError = "Passwords do not match.";
            }

            // 3. Final Validity
            IsValid = string.IsNullOrEmpty(PasswordRuleError) 
                      && string.IsNullOrEmpty(ConfirmError)
                      && !string.IsNullOrEmpty(Password) 
                      && !string.IsNullOrEmpty(ConfirmPassword) 
                      && Password == ConfirmPassword;

            (SubmitCommand as RelayCommand)?.RaiseCanExecuteChanged();
        }
    }
}
