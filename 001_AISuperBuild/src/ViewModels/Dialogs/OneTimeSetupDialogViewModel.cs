/*
 * Drives the first-run setup wizard: CurrentStep moves from Selection either to an import or to
 * Agreement, then to Downloading and Completed. The dialog closes with true when the app is ready
 * and with false on cancel or a failed download. Initialize must run first; it sets texts, the
 * license requirement and skipped names, resets to Selection, and builds DownloadItems from
 * service models whose full names appear among the missing ones. NextCommand is enabled only when
 * an option is chosen and, if a license check is required, consent is given. StartDownloadAsync
 * then fetches the items one at a time through the client service and reports progress for each.
 */
using AISuperBuild.Commands;
using AISuperBuild.DTOs;
using AISuperBuild.Models;
using AISuperBuild.Services;
using AISuperBuild.Services.ClientService;
using AISuperBuild.Services.Dialog;
using AISuperBuild.Services.ModelService;
using AISuperBuild.Utils;
using AISuperBuild.Views.Dialogs;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;

namespace AISuperBuild.ViewModels.Dialogs
{
    public class OneTimeSetupDialogViewModel : DialogViewModelBase<bool?>
    {
        #region Fields & Properties

        private readonly IClient _clientService;
        private readonly IDialogService _dialogService;
        private readonly IModelService _modelService;
        private readonly IImportWorkflowService _importWorkflowService;

        private string _downloadPath = string.Empty;

        /// <summary>
        /// Declared with new, so it hides the base Title: the constructor's base argument and this
        /// field are separate values, and code using this type reads this one.
        /// </summary>
        private string _title = "AI SuperBuild";
        public new string Title
        {
            get => _title;
            set => SetProperty(ref _title, value);
        }

        private SetupStep _currentStep;
        public SetupStep CurrentStep
        {
            get => _currentStep;
            set => SetProperty(ref _currentStep, value);
        }

        /// <summary>
        /// Null means no option chosen, which keeps NextCommand disabled.
        /// </summary>
        private SetupOption? _selectedOption;
        public SetupOption? SelectedOption
        {
            get => _selectedOption;
            set
            {
                if (SetProperty(ref _selectedOption, value))
                {
                    ((RelayCommand)NextCommand).RaiseCanExecuteChanged();
                }
            }
        }

        private string _headerMessage = string.Empty;
        public string HeaderMessage
        {
            get => _headerMessage;
            set => SetProperty(ref _headerMessage, value);
        }


        /// <summary>
        /// Filled by Initialize, which then raises HasSkippedItems.
        /// </summary>
        public ObservableCollection<string> SkippedItems { get; } = [];

        // Helper to hide the whole panel if the list is empty
        public bool HasSkippedItems => SkippedItems.Count > 0;

        // Button and View visibility
        private string _actionButtonText = "Download";
        public string ActionButtonText
        {
            get => _actionButtonText;
            set => SetProperty(ref _actionButtonText, value);
        }

        private string _footerWarningMessage = string.Empty;
        public string FooterWarningMessage
        {
            get => _footerWarningMessage;
            set
            {
                if (SetProperty(ref _footerWarningMessage, value))
                {
                    OnPropertyChanged(nameof(HasFooterWarning));
                }
            }
        }

        /// <summary>
        /// Notified from the FooterWarningMessage setter because it has no setter of its own.
        /// </summary>
        public bool HasFooterWarning => !string.IsNullOrEmpty(FooterWarningMessage);

        private bool _isLicenseCheckRequired;
        /// <summary>
        /// Consent follows the requirement only when the value actually changes: turning the check
        /// off marks consent given and turning it on clears it. A fresh instance starting at false
        /// stays unconsented, which is harmless because NextCommand ignores consent when no check
        /// is required.
        /// </summary>
        public bool IsLicenseCheckRequired
        {
            get => _isLicenseCheckRequired;
            set
            {
                if (SetProperty(ref _isLicenseCheckRequired, value))
                {
                    if (!value)
                    {
                        //License Free, Checked
                        IsConsentChecked = true;
                    }
                    else
                    {
                        //License ON, uncheck
                        IsConsentChecked = false;
                    }
                }
            }
        }

        public ObservableCollection<AISuperBuild.Models.DownloadItem> DownloadItems { get; } = [];

        private string _footerMessage = string.Empty;
        public string FooterMessage
        {
            get => _footerMessage;
            set => SetProperty(ref _footerMessage, value);
        }

        // commands
        public ICommand CancelCommand { get; }
        public ICommand NextCommand { get; }
        public ICommand DownloadCommand { get; }
        public ICommand GoCommand { get; }
        public ICommand OpenLicenseCommand { get; }
        public ICommand SelectOptionCommand { get; }
        public ICommand BackCommand { get; }

        public bool IsConsentChecked
        {
            get => _isConsentChecked;
            set
            {
                if (SetProperty(ref _isConsentChecked, value))
                {
                    ((RelayCommand)NextCommand).RaiseCanExecuteChanged();
                }
            }
        }
        private bool _isConsentChecked;



        #endregion

        #region Constructor

        public OneTimeSetupDialogViewModel(IClient clientService, IDialogService dialogService, IModelService modelService, IImportWorkflowService importWorkflowService) : base("AI SuperBuild")
        {
            _clientService = clientService;
            _dialogService = dialogService;
            _modelService = modelService;
            _importWorkflowService = importWorkflowService;

            // Next is allowed when an option is chosen and consent is either not required or
            // given; SelectedOption and IsConsentChecked re-query this predicate when they change.
            NextCommand = new RelayCommand(async _ =>
            {
                await ExecuteNextAsync();
            }, p => {
                bool hasSelection = SelectedOption.HasValue;
                bool isConsentValid = !IsLicenseCheckRequired || IsConsentChecked;
                return hasSelection && isConsentValid;
            });

            DownloadCommand = new RelayCommand(async _ => await StartDownloadAsync());

            CancelCommand = new RelayCommand(_ => Close(false));

            GoCommand = new RelayCommand(_ => Close(true));

            OpenLicenseCommand = new RelayCommand(OpenLicense);

            // Parameters that are not a SetupOption are ignored.
            SelectOptionCommand = new RelayCommand(param =>
            {
                if (param is SetupOption option)
                {
                    SelectedOption = option;
                }
            });

            // Returns to Selection but keeps SelectedOption and consent, so Next stays enabled if
            // it was before.
            BackCommand = new RelayCommand(_ =>
            {
                // Go back to the selection view
                CurrentStep = SetupStep.Selection;
                // Update the title and header message to reflect the selection view
                Title = "Start to Use AI SuperBuild";
                HeaderMessage = "Choose how to begin";
            });

        }
        #endregion

        #region Fresh Setup 

        /// <summary>
        /// Can be called again to reset the wizard; every list and text it sets is overwritten
        /// instead of appended.
        /// </summary>
        public void Initialize(List<AIModelInfo>? missingModels, string downloadPath, string title = "Welcome to AI SuperBuild",
            string headerMessage = "Choose how to begin", string actionButtonText = "Download", bool requireLicense = false, string warningMessage = "", List<string>? skippedNames = null)
        {
            _downloadPath = downloadPath ?? string.Empty;
            Title = title;
            HeaderMessage = headerMessage;
            ActionButtonText = actionButtonText;
            SkippedItems.Clear();
            // A null skippedNames gives an empty list, and HasSkippedItems is notified by hand
            // because it is computed.
            foreach (var name in skippedNames ?? []) SkippedItems.Add(name);
            OnPropertyChanged(nameof(HasSkippedItems));
            // Set before the selection reset so consent is already correct when NextCommand is
            // re-queried.
            IsLicenseCheckRequired = requireLicense;
            FooterWarningMessage = warningMessage;

            // Reset to start
            CurrentStep = SetupStep.Selection;
            // Clearing the option disables NextCommand until the user picks again.
            SelectedOption = null;

            // 1. Clear lists
            DownloadItems.Clear();

            // 2. Get all models from the Service
            var allModels = _modelService.GetAllModels();

            // Create HashSet for fast lookup (using FullName as unique identifier)
            var missingModelNames = new HashSet<string>(
                missingModels?.Select(m => m.FullName) ?? Enumerable.Empty<string>()
            );

            // Only models the service knows are offered. For example, if missing names are "A" and
            // "B" but the service lists only "A", one item is created. A null missingModels
            // creates no items.
            var downloadableModels = allModels
                .Where(m => missingModelNames.Contains(m.ModelInfo.FullName));

            foreach (var model in downloadableModels)
            {
                DownloadItems.Add(new AISuperBuild.Models.DownloadItem(model));
            }
        }

        /// <summary>
        /// Acts only in the Selection step; moving on from Agreement is done by DownloadCommand.
        /// </summary>
        private async Task ExecuteNextAsync()
        {
            if (CurrentStep == SetupStep.Selection)
            {
                if (SelectedOption == SetupOption.StartFresh)
                {
                    CurrentStep = SetupStep.Agreement;
                    Title = "Download Models Required";
                    HeaderMessage = "Downloading AI assistant model required to continue. It will take 10 minutes.";
                }
                else if (SelectedOption == SetupOption.ImportPackage)
                {
                    await PerformImportAsync();
                }
            }
        }

        private async Task PerformImportAsync()
        {
            // A successful import closes the wizard with true; otherwise the dialog stays on the
            // selection step.
            var result = await _importWorkflowService.StartImportProcessAsync(true);
            if(result)
            {
                Close(true);
            }
        }

        #endregion

        #region Download 
        /// <summary>
        /// Without a network connection it shows a warning and returns before changing the step, so
        /// the user can retry from the same screen.
        /// </summary>
        private async Task StartDownloadAsync()
        {
            if (!NetworkHelper.IsNetworkAvailable())
            {
                await _dialogService.ShowDialogAsync<WarningDialogViewModel, bool>(
                    viewModel =>
                    {
                        viewModel.Title = "Network Error";
                        viewModel.Message = "No internet connection detected. Please check your network settings.";
                        viewModel.PrimaryButtonText = "OK";
                        viewModel.IsSecondaryButtonVisible = false;
                    });
                return;
            }

            CurrentStep = SetupStep.Downloading;

            HeaderMessage = "Downloading AI assistant model required to continue. The download may take a while.";

            // Update footer message
            FooterMessage = "Downloading, please do not close the app";

            // --- Queue Loop ---
            foreach (var item in DownloadItems)
            {
                // Both the dialog row and its source model item are marked, so views bound to
                // either show the download.
                item.Status = DownloadStatus.Downloading;      // Global status
                item.SourceModelItem.Status = ModelStatus.Downloading; // Row status
                item.StatusMessage = "Ready to download...";

                // Reset progress for the new file
                item.ProgressPercentage = 0;

                // Setup URL and Path
                string url = item.ModelUrl;
                // Each file lands at the download path joined with the model name; an empty
                // _downloadPath yields just the model name as a relative path.
                string destinationPath = System.IO.Path.Combine(_downloadPath, item.ModelName);

                // Setup Progress Reporter
                var progressReporter = new Progress<SuperBuilderWinService.DownloadFilesResponse>(report =>
                {
                    item.ProgressPercentage = report.Progress;
                });

                // Each download is awaited before the next starts, so files are fetched one at a
                // time in list order.
                try
                {
                    // Call ClientService
                    await _clientService.DownloadFileAsync(url, destinationPath, progressReporter, null);

                    // Success
                    item.Status = DownloadStatus.Completed;
                    item.StatusMessage = "Download Complete";
                    item.SourceModelItem.Status = ModelStatus.Available;
                }
                catch (Exception ex)
                {
                    // The first failure marks the item, closes the dialog with false and stops the
                    // loop; later items are not attempted.
                    item.Status = DownloadStatus.Failed;
                    item.StatusMessage = "Download failed: " + ex.Message;
                    item.SourceModelItem.Status = ModelStatus.DownloadFailed;

                    Close(false);
                    return;
                }
            }

            // --- All Done ---
            CurrentStep = SetupStep.Completed;
            // Reached only when every item succeeded; GoCommand then closes with true.
            HeaderMessage = "Ready for use. Click GO to get started";
        }
        #endregion

        #region License
        /// <summary>
        /// Opens one of two license documents in a read-only dialog, chosen by the string
        /// parameter; any other value does nothing.
        /// </summary>
        private async void OpenLicense(object parameter)
        {
            if (parameter is not string licenseType) return;

            switch (licenseType)
            {
                case "AITandC":
                    await _dialogService.ShowDialogAsync<RtfContentDialogViewModel, bool?>(vm => vm.Initialize("License\\Open_Source_License.rtf", "AI T&C"));
                    break;
                case "ResponsibleAI":
                    await _dialogService.ShowDialogAsync<RtfContentDialogViewModel, bool?>(vm => vm.Initialize("License\\App_Responsible_AI.rtf", "Responsible AI Policies"));
                    break;
            }
        }
        #endregion

    }
}
