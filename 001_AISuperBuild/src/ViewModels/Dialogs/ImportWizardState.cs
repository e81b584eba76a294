/*
 * Names the import wizard's stages; an unset value defaults to Analyzing, the zero member.
 */
namespace AISuperBuild.ViewModels.Dialogs;

public enum ImportWizardState
{
    Analyzing,
    Selection,
    Progress,
    Completed
}
