/*
 * Backs the update-available dialog, which shows the current and latest versions, release notes
 * and a download link set by the caller. It closes with true when the user picks update now and
 * false for later; it does not start a download itself. IsUpdating and its inverse IsNotUpdating
 * are kept in step by raising both notifications.
 */
using AISuperBuild.Commands;
using AISuperBuild.Models;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Input;

namespace AISuperBuild.ViewModels.Dialogs
{
    internal class NewVersionDialogViewModel : DialogViewModelBase<bool>
    {
        private string _currentVersion;
        public string CurrentVersion
        {
            get => _currentVersion;
            set => SetProperty(ref _currentVersion, value);
        }

        private string _latestVersion;
        public string LatestVersion
        {
            get => _latestVersion;
            set => SetProperty(ref _latestVersion, value);
        }

        private string _releaseNoteContent;
        public string ReleaseNoteContent
        {
            get => _releaseNoteContent;
            set => SetProperty(ref _releaseNoteContent, value);
        }

        /// <summary>
        /// Plain auto-property with no change notification, so it must be set before the view binds
        /// to it.
        /// </summary>
        public string DownloadLink { get; set; } = string.Empty;

        private string _updateButtonText = "Update Now";
        public string UpdateButtonText
        {
            get => _updateButtonText;
            set => SetProperty(ref _updateButtonText, value);
        }

        private bool _isUpdating;
        public bool IsUpdating
        {
            get => _isUpdating;
            set
            {
                // IsNotUpdating is computed and has no setter of its own, so its notification must
                // be raised here.
                if (SetProperty(ref _isUpdating, value))
                {
                    // Notify UI that 'IsNotUpdating' has also changed
                    OnPropertyChanged(nameof(IsNotUpdating));
                }
            }
        }

        public bool IsNotUpdating => !IsUpdating;


        /// <summary>
        /// Created empty in the constructor; the caller fills it.
        /// </summary>
        public ObservableCollection<ReleaseNoteItem> ReleaseNotes { get; }

        public ICommand UpdateNowCommand { get; }
        public ICommand UpdateLaterCommand { get; }
        

        public NewVersionDialogViewModel() : base(string.Empty)
        {
            ReleaseNotes = new ObservableCollection<ReleaseNoteItem>();

            UpdateNowCommand = new RelayCommand(async (o) => await ExecuteUpdateNowAsync());

            UpdateLaterCommand = new RelayCommand(ExecuteUpdateLater);
        }

        /// <summary>
        /// Only reports the choice by closing with true; any download is left to whoever opened the
        /// dialog.
        /// </summary>
        private async Task ExecuteUpdateNowAsync()
        {
            Close(true);
        }

        private void ExecuteUpdateLater(object obj)
        {
            Close(false);
        }
    }
}
