using AISuperBuild.ViewModels.Dialogs;

namespace AISuperBuild.Services.Dialog
{
    public interface IDialogService
    {
        /// <summary>
        /// Shows the view model's view modally; the result is what the view model's Close passes,
        /// or default when the window is closed otherwise.
        /// </summary>
        Task<TResult> ShowDialogAsync<TViewModel, TResult>(Action<TViewModel>? configure = null)
            where TViewModel : DialogViewModelBase<TResult>;
    }
}
