using AISuperBuild.Models;
using AISuperBuild.Services;
using AISuperBuild.Views.Dialogs;
using CommunityToolkit.Mvvm.Input;

namespace AISuperBuild.ViewModels.Dialogs;

/// <summary>
/// ViewModel for the language model management dialog.
/// </summary>
public partial class PickModelDialogViewModel : ViewModelBase
{
    /// <summary>
    /// Stores the shared MainViewModel that the dialog is opened from, not a new one.
    /// </summary>
    public PickModelDialogViewModel(MainViewModel mainViewModel)
    {
        _mainViewModel = mainViewModel;
    }
}
