/*
 * Gives two VLMConfig dialog results; an unset value defaults to Submit, the zero member.
 */
namespace AISuperBuild.ViewModels.Dialogs
{
    public enum VLMConfigDialogResult
    {
        Submit,
        EditDetail,
    }
}
