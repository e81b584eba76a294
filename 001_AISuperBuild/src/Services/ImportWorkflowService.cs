using AISuperBuild.Services.Dialog;
using AISuperBuild.ViewModels.Dialogs;

namespace AISuperBuild.Services
{
    /// <summary>
    /// Asks for a package and runs the import wizard on it (in setup mode at first run).
    /// </summary>
    public class ImportWorkflowService : IImportWorkflowService
    {
        private readonly IDialogService _dialogService;
        private readonly IExportDialogService _fileDialogService;

        public ImportWorkflowService(IDialogService dialogService, IExportDialogService fileDialogService)
        {
            _dialogService = dialogService;
            _fileDialogService = fileDialogService;
        }

        public async Task<bool> StartImportProcessAsync(bool isSetupMode)
        {
            string? zipPath = _fileDialogService.ShowOpenDialog("ZIP Files|*.zip");
            if (string.IsNullOrEmpty(zipPath)) return false;
            // The analysis opens its own dialogs (password, errors), so it starts once the wizard exists.
            return await _dialogService.ShowDialogAsync<ImportWizardViewModel, bool>(vm =>
            {
                vm.IsSetupMode = isSetupMode;
                _ = vm.AnalyzeZipAsync(zipPath);
            });
        }
    }
}
