/*
 * Stages of the export wizard: Selection, Progress and Completed.
 */
namespace AISuperBuild.ViewModels.Dialogs;

public enum ExportWizardState
{
    Selection,
    Progress,
    Completed
}
