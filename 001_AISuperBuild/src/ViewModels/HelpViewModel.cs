using CommunityToolkit.Mvvm.Input;

namespace AISuperBuild.ViewModels;

/// <summary>
/// ViewModel for the help page, providing navigation back to the main menu.
/// </summary>
public class HelpViewModel:ViewModelBase
{
    /// <summary>
    /// Keeps the MainViewModel passed in rather than creating its own.
    /// </summary>
    public HelpViewModel(MainViewModel mainViewModel)
    {
        _mainViewModel = mainViewModel;
    }
}
