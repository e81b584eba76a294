using AISuperBuild.Services;
using AISuperBuild.ViewModels.Dialogs;
using AISuperBuild.Views.Dialogs;
using System.Windows;
using CommunityToolkit.Mvvm.Input;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using System.Windows.Controls;
using AISuperBuild.Models;
using AISuperBuild.Services.Configuration;

namespace AISuperBuild.ViewModels;

/// <summary>
/// ViewModel for the main application window, managing navigation and application state.
/// </summary>
public sealed partial class MainViewModel : ViewModelBase
{
    private readonly SettingsService _settingsService;

    public MainViewModel(NavigationViewModel navigationVM, SettingsService settingsService)
    {
        AiClient = new();
        NavigationVM = navigationVM;
        _settingsService = settingsService;
        UIPreferences = settingsService.UIPreferences;
    }

    public AIClient AiClient { get; set; }

    public NavigationViewModel NavigationVM { get; }

    /// <summary>
    /// The preferences saved when the window last closed.
    /// </summary>
    public UIPreferences UIPreferences { get; private set; }

    /// <summary>
    /// Raised by CloseCommand; the window closes itself.
    /// </summary>
    public event Action? RequestClose;

    [RelayCommand]
    private void Close() => RequestClose?.Invoke();

    public void SaveUIPreferences(UIPreferences preferences)
    {
        UIPreferences = preferences;
        _settingsService.UIPreferences = preferences;
        _settingsService.SaveSettings();
    }
}
