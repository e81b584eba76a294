/*
 * Lists the middleware's MCP servers one page at a time, marks each with whether the middleware
 * reports it running, and adds, edits and removes servers through dialogs. UpdateDisplayList is
 * the one rebuild path, and it runs on arrival, on the service's data-change event, on sort, page
 * and page-size changes, and after each add, edit or remove call. The paging properties raise
 * notices for the derived texts and recheck the page commands through OnPagingChanged. The
 * constructor subscribes to the service event and Dispose removes that subscription, so the page
 * must be disposed when it is replaced.
 */
using AISuperBuild.Commands;
using AISuperBuild.Models;
using AISuperBuild.Services.Dialog;
using AISuperBuild.Services.MCP;
using AISuperBuild.ViewModels.Dialogs;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;

namespace AISuperBuild.ViewModels.Configuration;

/// <summary>
/// The MCP server list page: the middleware's servers with their running state, sorted and paged;
/// add, edit and remove through the server dialog.
/// </summary>
public class MCPServerListViewModel : BaseViewModel, INavigationAware, INavigationEvents, IDisposable
{
    private readonly IMCPService _mcpService;
    private readonly IDialogService _dialogService;
    /// <summary>
    /// Empty means no sort, so the service's own order is kept.
    /// </summary>
    private string _sortColumn = string.Empty;
    /// <summary>
    /// Its default is Ascending, and it is only read once a sort column is set.
    /// </summary>
    private ListSortDirection _sortDirection;

    /// <summary>
    /// The host sets this after construction, and the navigation commands call it through ?.Invoke.
    /// </summary>
    public required Action<Type, object?> Navigate { get; set; }

    /// <summary>
    /// Holds only the current page, never the whole list.
    /// </summary>
    public ObservableCollection<MCPServerItem> DisplayMCPServerList { get; } = [];

    public ICommand CreateNewServerCommand { get; }
    public ICommand EditCommand { get; }
    public ICommand DeleteCommand { get; }
    public ICommand NavigateToAgentManagementCommand { get; }
    public ICommand NavigateToMCPMarketplaceCommand { get; }
    public ICommand SortCommand { get; }
    public ICommand PreviousPageCommand { get; }
    public ICommand NextPageCommand { get; }

    private int _totalItems;
    public string TotalItemsText => $"Total {TotalItems} items";
    public int TotalItems
    {
        get => _totalItems;
        private set
        {
            // Total count changes move the page range and the page-button states, so both are
            // refreshed.
            if (SetProperty(ref _totalItems, value))
            {
                OnPropertyChanged(nameof(TotalItemsText));
                OnPagingChanged();
            }
        }
    }

    private int _currentPage = 1;
    public int CurrentPage
    {
        get => _currentPage;
        set
        {
            // Previous and Next also go through this setter, so every page change rebuilds the
            // display list.
            if (SetProperty(ref _currentPage, value))
            {
                OnPagingChanged();
                UpdateDisplayList();
            }
        }
    }

    private int _pageSize = 20;
    public List<int> PageSizeOptions { get; } = [10, 20, 50, 100];
    public int PageSize
    {
        get => _pageSize;
        set
        {
            if (SetProperty(ref _pageSize, value))
            {
                // Writes the field directly so the CurrentPage setter doesn't run a second
                // rebuild, then raises its notice by hand. For example, page 3 at size 10 becomes
                // page 1 at size 50.
                _currentPage = 1;
                OnPropertyChanged(nameof(CurrentPage));
                OnPagingChanged();
                UpdateDisplayList();
            }
        }
    }

    /// <summary>
    /// Example: 45 items at size 20 gives Ceiling(2.25) = 3 pages, and 0 items gives 0 pages.
    /// </summary>
    public int TotalPages => (int)Math.Ceiling(TotalItems / (double)PageSize);
    /// <summary>
    /// Example: page 3, size 20 and 45 items gives "41-45 of 45"; the end is capped by TotalItems.
    /// </summary>
    public string PaginationText => TotalItems == 0 ? "0 of 0" : $"{(CurrentPage - 1) * PageSize + 1}-{Math.Min(CurrentPage * PageSize, TotalItems)} of {TotalItems}";

    public MCPServerListViewModel(IMCPService mcpService, IDialogService dialogService)
    {
        _mcpService = mcpService;
        _dialogService = dialogService;
        _mcpService.ServerDataChanged += OnServerDataChanged;
        // The dialog flows run as discarded tasks, and their own code handles their failures.
        CreateNewServerCommand = new RelayCommand(_ => { _ = CreateNewServerAsync(); });
        EditCommand = new RelayCommand(item => { _ = EditServerAsync(item as MCPServerItem); });
        DeleteCommand = new RelayCommand(item => { _ = RemoveServerAsync(item as MCPServerItem); });
        NavigateToAgentManagementCommand = new RelayCommand(_ => Navigate?.Invoke(typeof(AgentManagementViewModel), null));
        NavigateToMCPMarketplaceCommand = new RelayCommand(_ => Navigate?.Invoke(typeof(MCPMarketplaceViewModel), null));
        SortCommand = new RelayCommand(ExecuteSort);
        // With no items TotalPages is 0, so Next stays disabled, and Previous is disabled on page
        // 1.
        PreviousPageCommand = new RelayCommand(_ => CurrentPage--, _ => CurrentPage > 1);
        NextPageCommand = new RelayCommand(_ => CurrentPage++, _ => CurrentPage < TotalPages);
    }

    public void OnNavigatedTo(object? parameter) => UpdateDisplayList();

    /// <summary>
    /// Runs the rebuild on the UI dispatcher because it changes the bound collection. Without an
    /// Application nothing happens.
    /// </summary>
    private void OnServerDataChanged(object? sender, EventArgs e) => Application.Current?.Dispatcher.Invoke(UpdateDisplayList);

    /// <summary>
    /// Every paging change must recheck both page commands, or their buttons keep stale enabled
    /// states.
    /// </summary>
    private void OnPagingChanged()
    {
        OnPropertyChanged(nameof(TotalPages));
        OnPropertyChanged(nameof(PaginationText));
        (PreviousPageCommand as RelayCommand)?.RaiseCanExecuteChanged();
        (NextPageCommand as RelayCommand)?.RaiseCanExecuteChanged();
    }

    /// <param name="parameter">object[] { column name, ListSortDirection }.</param>
    private void ExecuteSort(object? parameter)
    {
        // Any parameter that isn't this pair is ignored, and the current sort stays.
        if (parameter is object[] { Length: >= 2 } p && p[0] is string column && p[1] is ListSortDirection direction)
        {
            _sortColumn = column;
            _sortDirection = direction;
            UpdateDisplayList();
        }
    }

    /// <summary>
    /// Rebuilds the page from the service's list; the running state comes from the middleware
    /// (none when it can't be asked).
    /// </summary>
    private async void UpdateDisplayList()
    {
        ICollection<string> activeNames;
        try
        {
            // A failed or null answer from the middleware counts as no servers running, so the
            // list still shows.
            activeNames = (await _mcpService.GetActiveMCPServersAsync())?.Names ?? [];
        }
        catch (Exception)
        {
            activeNames = [];
        }

        // The list is read again on every rebuild, so service-side changes appear.
        IEnumerable<MCPServerItem> servers = _mcpService.GetMCPServersList();
        if (!string.IsNullOrEmpty(_sortColumn))
        {
            // An unknown column name falls back to sorting by Name.
            Func<MCPServerItem, object> key = _sortColumn switch
            {
                "Type" => i => i.Type,
                "URLCommand" => i => i.URLCommand,
                "CommandArgs" => i => i.CommandArgs ?? string.Empty,
                "IsActive" => i => i.IsActive,
                _ => i => i.Name
            };
            servers = _sortDirection == ListSortDirection.Ascending ? servers.OrderBy(key) : servers.OrderByDescending(key);
        }
        var list = servers.ToList();
        TotalItems = list.Count;
        // Clamps the page after a shrink. For example, 41 items at size 20 on page 3, with one
        // removed, leaves 40 items, 2 pages and page 2. An empty list gives 0 pages, and Math.Max
        // keeps page 1.
        if (CurrentPage > Math.Max(1, TotalPages))
        {
            // Sets the field to skip the setter's rebuild, because the list is filled just below.
            _currentPage = Math.Max(1, TotalPages);
            OnPropertyChanged(nameof(CurrentPage));
            OnPagingChanged();
        }
        DisplayMCPServerList.Clear();
        foreach (var item in list.Skip((CurrentPage - 1) * PageSize).Take(PageSize))
        {
            // The running state is matched by ServerName and is set only on the items of the shown
            // page.
            item.IsActive = activeNames.Contains(item.ServerName);
            DisplayMCPServerList.Add(item);
        }
    }

    private async Task CreateNewServerAsync()
    {
        // Every existing server's name is passed to the dialog as ForbiddenNames.
        var names = _mcpService.GetMCPServersList().Select(s => s.Name).ToList();
        var result = await _dialogService.ShowDialogAsync<NewMCPServerDialogViewModel, MCPServerItem>(vm => vm.ForbiddenNames = names);
        // A null result means the dialog closed without a server, so nothing is sent.
        if (result == null) return;
        await RunAsync("Add Server", async () =>
        {
            var response = await _mcpService.AddMCPServerAsync(result);
            return (response.Success, response.Message);
        });
    }

    private async Task EditServerAsync(MCPServerItem? item)
    {
        if (item == null) return;
        // Servers are matched by Id, and the edited server's own name is left out of
        // ForbiddenNames.
        var names = _mcpService.GetMCPServersList().Where(s => s.Id != item.Id).Select(s => s.Name).ToList();
        var result = await _dialogService.ShowDialogAsync<NewMCPServerDialogViewModel, MCPServerItem>(vm =>
        {
            vm.ForbiddenNames = names;
            vm.LoadData(item);
        });
        if (result == null) return;
        await RunAsync("Edit Server", async () =>
        {
            var response = await _mcpService.EditMCPServerAsync(result);
            return (response.Success, response.Message);
        });
    }

    /// <summary>
    /// A server that a running agent uses can't be removed; one that stopped agents use asks first
    /// more firmly.
    /// </summary>
    private async Task RemoveServerAsync(MCPServerItem? item)
    {
        if (item == null) return;
        // Agents are linked to this server through its Id in their ServerIds.
        var relatedAgents = _mcpService.GetMCPAgentsList().Where(a => a.ServerIds.Contains(item.Id)).ToList();
        if (relatedAgents.Count > 0)
        {
            ICollection<string> activeNames;
            try
            {
                // If the middleware can't be asked, no agent counts as running, and removal goes
                // on to the confirmation.
                activeNames = (await _mcpService.GetActiveMCPAgentsAsync())?.Names ?? [];
            }
            catch (Exception)
            {
                activeNames = [];
            }
            // Running agents are matched by agent Name against the middleware's active names.
            var running = relatedAgents.Where(a => activeNames.Contains(a.Name)).Select(a => a.Name).ToList();
            if (running.Count > 0)
            {
                await _dialogService.ShowDialogAsync<AlertDialogViewModel, bool>(vm =>
                {
                    vm.Title = "Cannot Remove";
                    vm.Message = $"\"{item.Name}\" is used by the running agent {string.Join(", ", running)} and cannot be removed.";
                });
                return;
            }
        }
        var confirmed = await _dialogService.ShowDialogAsync<AlertYNDialogViewModel, bool>(vm =>
        {
            vm.Title = "Remove the MCP Server";
            // Without linked agents a plain notice is shown; with them, the agents are named in
            // the confirmation.
            vm.Message = relatedAgents.Count == 0
                ? $"This will remove \"{item.Name}\"."
                : $"\"{item.Name}\" is applied to the agent {string.Join(", ", relatedAgents.Select(a => a.Name))}, are you sure you want to remove it?";
            vm.YesButtonText = "Remove";
            vm.NoButtonText = "Cancel";
        });
        if (!confirmed) return;
        await RunAsync("Remove Server", async () =>
        {
            // Removal is keyed by ServerName, not by Id.
            var response = await _mcpService.RemoveMCPServerAsync(item.ServerName);
            return (response.Success, response.Message);
        });
    }

    /// <summary>
    /// Runs a middleware call, shows its failure, and rebuilds the page.
    /// </summary>
    private async Task RunAsync(string title, Func<Task<(bool Success, string Message)>> call)
    {
        string? error;
        try
        {
            // A call that returns Success false shows its Message, and a thrown exception shows
            // its text.
            var (success, message) = await call();
            error = success ? null : message;
        }
        catch (Exception ex)
        {
            error = ex.Message;
        }
        // The rebuild happens before any alert, so the list shows the middleware's state even
        // after a failure.
        UpdateDisplayList();
        if (error != null)
        {
            await _dialogService.ShowDialogAsync<AlertDialogViewModel, bool>(vm =>
            {
                vm.Title = title;
                vm.Message = "Failed: " + error;
            });
        }
    }

    public void Dispose()
    {
        // Detaches from the service event so the service stops calling back into a replaced page.
        _mcpService.ServerDataChanged -= OnServerDataChanged;
    }
}
