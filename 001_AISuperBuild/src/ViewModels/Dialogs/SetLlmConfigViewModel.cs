using AISuperBuild.Models;
using AISuperBuild.Services;
using AISuperBuild.Views;
using AISuperBuild.Views.Dialogs;
using CommunityToolkit.Mvvm.Input;

namespace AISuperBuild.ViewModels.Dialogs;

/// <summary>
/// ViewModel for the language model configuration dialog.
/// </summary>
public partial class SetLlmConfigViewModel : ViewModelBase
{
    /// <summary>
    /// Holds the caller's MainViewModel; this dialog view model never creates one itself.
    /// </summary>
    public SetLlmConfigViewModel(MainViewModel mainViewModel)
    {
        _mainViewModel = mainViewModel;
    }
}
