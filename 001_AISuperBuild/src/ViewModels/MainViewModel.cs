using AISuperBuild.Services;
using AISuperBuild.ViewModels.Dialogs;
using AISuperBuild.Views.Dialogs;
using System.Windows;
using CommunityToolkit.Mvvm.Input;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using System.Windows.Controls;
using AISuperBuild.Models;

namespace AISuperBuild.ViewModels;

/// <summary>
/// ViewModel for the main application window, managing navigation and application state.
/// </summary>
public sealed partial class MainViewModel : ViewModelBase
{
    public MainViewModel()
    {
        AiClient = new();
    }
}
