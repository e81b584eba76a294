using AISuperBuild.Services;
using System.Windows;
using CommunityToolkit.Mvvm.Input;
using System.Security.Cryptography;
using Microsoft.Win32;

namespace AISuperBuild.ViewModels;

public partial class KnowledgebaseViewModel : ViewModelBase
{
    /// <summary>
    /// Stores the shared MainViewModel given by the caller, not a new one.
    /// </summary>
    public KnowledgebaseViewModel(MainViewModel mainViewModel)
    {
        _mainViewModel = mainViewModel;
    }
}
