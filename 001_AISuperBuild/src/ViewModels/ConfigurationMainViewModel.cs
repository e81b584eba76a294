using AISuperBuild.Commands;
using AISuperBuild.Models;
using AISuperBuild.Services;
using AISuperBuild.Services.Dialog;
using AISuperBuild.ViewModels.Dialogs;
using AISuperBuild.ViewModels.Configuration;
using Microsoft.Extensions.DependencyInjection;
using System.Windows.Input;

namespace AISuperBuild.ViewModels;

/// <summary>
/// The configuration shell: the menu of configuration pages and the page shown.
/// </summary>
public class ConfigurationMainViewModel : BaseViewModel
{
    /// <summary>
    /// The menu, in order; a page joins it with one line (and a DataTemplate for its view in App.xaml).
    /// </summary>
    public static readonly List<NavigationItem> Pages = new()
    {
        new() { Name = "Configuration", ViewModelType = typeof(ConfigInfoViewModel), IconStyleKey = "Icon.Configuration" },
        new() { Name = "AI Assistants", ViewModelType = typeof(AIAssistantListViewModel), IconStyleKey = "Icon.Assistants" },
        new() { Name = "Models", ViewModelType = typeof(ModelListViewModel), IconStyleKey = "Icon.Models" },
        new() { Name = "Knowledge Base", ViewModelType = typeof(KnowledgebaseViewModel), IconStyleKey = "Icon.KnowledgeBase" },
        new() { Name = "MCP Agents", ViewModelType = typeof(AgentManagementViewModel), IconStyleKey = "Icon.MCPAgents" },
        new() { Name = "MCP Servers", ViewModelType = typeof(MCPServerListViewModel), IconStyleKey = "Icon.MCPServers" },
        new() { Name = "MCP Marketplace", ViewModelType = typeof(MCPMarketplaceViewModel), IconStyleKey = "Icon.MCPMarketplace" },
        new() { Name = "Evaluation", ViewModelType = typeof(EvaluationViewModel), IconStyleKey = "Icon.Evaluation" },
    };

    private readonly IServiceProvider _services;
    private NavigationItem? _selectedNavigationItem;
    private object? _currentPageViewModel;

    public ConfigurationMainViewModel(IServiceProvider services, NavigationViewModel navigation)
    {
        _services = services;
        BackCommand = new RelayCommand(_ => navigation.GoToChat());
        ImportCommand = new RelayCommand(async _ => await services.GetRequiredService<IImportWorkflowService>().StartImportProcessAsync(false));
        ExportCommand = new RelayCommand(async _ => await services.GetRequiredService<IDialogService>().ShowDialogAsync<ExportWizardViewModel, bool>(vm => vm.InitializeCounts()));
        SelectedNavigationItem = NavigationItems.FirstOrDefault();
    }

    public IReadOnlyList<NavigationItem> NavigationItems { get; } = Pages;

    /// <summary>
    /// Choosing a menu entry opens its page (unless it is already shown).
    /// </summary>
    public NavigationItem? SelectedNavigationItem
    {
        get => _selectedNavigationItem;
        set
        {
            if (SetProperty(ref _selectedNavigationItem, value) && value != null && CurrentPageViewModel?.GetType() != value.ViewModelType)
            {
                Navigate(value.ViewModelType, null);
            }
        }
    }

    public object? CurrentPageViewModel
    {
        get => _currentPageViewModel;
        private set => SetProperty(ref _currentPageViewModel, value);
    }

    public ICommand BackCommand { get; }

    /// <summary>
    /// The Import / Export menu: the import wizard on a package the user picks, and the export wizard.
    /// </summary>
    public ICommand ImportCommand { get; }
    public ICommand ExportCommand { get; }

    /// <summary>
    /// Shows a fresh page of the given type (its services from the container), disposing the page
    /// it replaces, and passes it the parameter.
    /// </summary>
    public void Navigate(Type viewModelType, object? parameter)
    {
        var page = ActivatorUtilities.CreateInstance(_services, viewModelType);
        if (page is INavigationAware aware)
        {
            aware.Navigate = Navigate;
        }
        (CurrentPageViewModel as IDisposable)?.Dispose();
        CurrentPageViewModel = page;
        SelectedNavigationItem = NavigationItems.FirstOrDefault(i => i.ViewModelType == viewModelType) ?? SelectedNavigationItem;
        (page as INavigationEvents)?.OnNavigatedTo(parameter);
    }
}
