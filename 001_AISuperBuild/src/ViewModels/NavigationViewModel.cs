using AISuperBuild.Commands;
using Microsoft.Extensions.DependencyInjection;
using System.Windows.Input;

namespace AISuperBuild.ViewModels;

/// <summary>
/// What the main window shows: the chat or the configuration shell.
/// </summary>
public class NavigationViewModel : BaseViewModel
{
    private readonly IServiceProvider _services;
    private object? _currentViewModel;

    public NavigationViewModel(IServiceProvider services)
    {
        _services = services;
        GoToChatCommand = new RelayCommand(_ => GoToChat());
        GoToConfigurationCommand = new RelayCommand(_ => CurrentViewModel = _services.GetRequiredService<ConfigurationMainViewModel>());
    }

    public object? CurrentViewModel
    {
        get => _currentViewModel;
        private set => SetProperty(ref _currentViewModel, value);
    }

    public ICommand GoToChatCommand { get; }

    public ICommand GoToConfigurationCommand { get; }

    /// <summary>
    /// Shows the chat view model (null while none is registered).
    /// </summary>
    public void GoToChat() => CurrentViewModel = _services.GetService<ChatViewModel>();
}
