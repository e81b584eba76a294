/*
 * Names four setup steps; an unset value defaults to Selection, the zero member.
 */
namespace AISuperBuild.ViewModels.Dialogs;

public enum SetupStep
{
    Selection,
    Agreement,
    Downloading,
    Completed
}
