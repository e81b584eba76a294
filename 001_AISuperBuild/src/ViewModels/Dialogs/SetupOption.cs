/*
 * Gives two setup choices; an unset value defaults to StartFresh, the zero member.
 */
namespace AISuperBuild.ViewModels.Dialogs;

public enum SetupOption
{
    StartFresh,
    ImportPackage
}
