using AISuperBuild.Services;
using CommunityToolkit.Mvvm.Input;

namespace AISuperBuild.ViewModels;

/// <summary>
/// ViewModel for managing application configuration settings.
/// </summary>
public partial class ConfigViewModel:ViewModelBase
{
    /// <summary>
    /// Keeps the MainViewModel passed in rather than creating its own.
    /// </summary>
    public ConfigViewModel(MainViewModel mainViewModel)
    {
        _mainViewModel = mainViewModel;
    }
}
