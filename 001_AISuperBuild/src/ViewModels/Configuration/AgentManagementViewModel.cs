/*
 * Shows the MCP agents kept by the MCP service as a sortable, paged and selectable grid, and edits
 * that set through dialogs. Create, edit, delete, import and availability changes all go to the
 * service. The page is then rebuilt by UpdateDisplayList, either called directly or started by the
 * service's change events. The rebuild re-reads the full agent list, sorts it by the stored
 * column, slices out the current page and marks which agents the service reports as running.
 * Selection, paging and the header checkbox depend only on that rebuilt page. Dispose removes the
 * event handlers that the constructor and the rebuilds attach.
 */
using AISuperBuild.Commands;
using AISuperBuild.DTOs;
using AISuperBuild.Models;
using AISuperBuild.Services.Assistants;
using AISuperBuild.Services.Configuration;
using AISuperBuild.Services.Dialog;
using AISuperBuild.Services.MCP;
using AISuperBuild.ViewModels.Dialogs;
using Google.Protobuf.Collections;
using Newtonsoft.Json;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace AISuperBuild.ViewModels.Configuration;

/// <summary>
/// Holds subscriptions on the service's events and on the agent items from construction until
/// Dispose.
/// </summary>
public class AgentManagementViewModel : BaseViewModel, INavigationEvents, INavigationAware, IDisposable
{
    #region Fields and Properties

    private readonly IExportDialogService _exportDialogService;
    private readonly IDialogService _dialogService;
    private readonly IMCPService _mcpService;
    /// <summary>
    /// An empty column name leaves the agents in the order the service returns them; ExecuteSort
    /// sets the column and direction together.
    /// </summary>
    private string _sortColumn = string.Empty;
    private ListSortDirection _sortDirection;

    /// <summary>
    /// Holds only the agents of the current page, not the full list, so selection and export see
    /// just this page.
    /// </summary>
    public ObservableCollection<MCPAgentItem> DisplayMCPAgentList { get; } = [];
    public ObservableCollection<MCPAgentItem> McpServerList { get; } = [];

    public ICommand NavigateToMCPServerListCommand { get; }

    public ICommand NavigateToMCPMarketplaceCommand { get; }

    public ICommand NavigateToParametersConfigCommand { get; }

    /// <summary>
    /// Receives the target view model type and a null parameter from the three navigation commands.
    /// </summary>
    public required Action<Type, object> Navigate { get; set; }

    public ICommand SortCommand { get; }

    public ICommand HideColumnCommand { get; }

    private bool? _isAllSelected = false;
    public bool? IsAllSelected
    {
        get => _isAllSelected;
        set
        {
            // A null value (the indeterminate checkbox state) is stored but leaves every item's
            // selection as it is; only true or false is pushed down to the rows on the page.
            if (SetProperty(ref _isAllSelected, value) && value.HasValue)
            {
                foreach (var item in DisplayMCPAgentList)
                {
                    item.IsSelected = value.Value;
                }
                // Recomputes the header state from the rows; that path writes the field directly,
                // so this setter is not entered again.
                UpdateSelectionStatus();
                (ExportCommand as RelayCommand)?.RaiseCanExecuteChanged();
            }
        }
    }

    public ObservableCollection<MCPAgentItem> Assistants { get; } = new ObservableCollection<MCPAgentItem>();
    private int _totalItems;
    public string TotalItemsText => $"Total {TotalItems} items";
    public int TotalItems
    {
        get => _totalItems;
        private set
        {
            // The summary text, page count and range text all derive from this count, so each of
            // them is re-announced when it changes.
            if (SetProperty(ref _totalItems, value))
            {
                OnPropertyChanged(nameof(TotalItemsText));
                OnPropertyChanged(nameof(TotalPages));
                OnPropertyChanged(nameof(PaginationText));
            }
        }
    }

    private int _currentPage = 1;
    public int CurrentPage
    {
        get => _currentPage;
        set
        {
            // Paging buttons re-query their enabled state, and the page is rebuilt from the
            // service for the new number.
            if (SetProperty(ref _currentPage, value))
            {
                (PreviousPageCommand as RelayCommand)?.RaiseCanExecuteChanged();
                (NextPageCommand as RelayCommand)?.RaiseCanExecuteChanged();
                OnPropertyChanged(nameof(PaginationText));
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
                // With 45 agents and page 3 of 20, switching to 50 per page would start at item
                // 101; going back to page 1 keeps the range valid.
                CurrentPage = 1; // Reset to first page to avoid empty results
                OnPropertyChanged(nameof(TotalPages));
                OnPropertyChanged(nameof(PaginationText));
                UpdateDisplayList();
            }
        }
    }

    /// <summary>
    /// Rounds up so a partial page counts: 45 items at 20 per page gives Ceiling(2.25) = 3. With no
    /// items it is 0.
    /// </summary>
    public int TotalPages => (int)Math.Ceiling(TotalItems / (double)PageSize);
    /// <summary>
    /// For 45 items, page 3 of 20 shows "41-45 of 45": the start is (3-1)*20+1 and the end is
    /// capped by the total.
    /// </summary>
    public string PaginationText => TotalItems == 0 ? "0 of 0" : $"{(CurrentPage - 1) * PageSize + 1}-{Math.Min(CurrentPage * PageSize, TotalItems)} of {TotalItems}";

    public ICommand PreviousPageCommand { get; }
    public ICommand NextPageCommand { get; }
    public ICommand EditCommand { get; }
    public ICommand DeleteCommand { get; }
    public ICommand CreateNewAgentCommand { get; }
    public ICommand ExportCommand { get; }
    public ICommand ImportCommand { get; }
    #endregion

    #region Constructor
    public AgentManagementViewModel(IAIAssistantService assistantService, IDialogService dialogService, IMCPService mcpService)
    {
        _dialogService = dialogService;
        _mcpService = mcpService;
        // Each row added to the page is hooked for its IsAvailable and IsSelected changes through
        // this handler.
        DisplayMCPAgentList.CollectionChanged += OnDisplayListCollectionChanged;
        // Server and agent changes made elsewhere both lead to a rebuild of the page.
        _mcpService.ServerDataChanged += OnServerDataChanged;
        _mcpService.OnAgentDataChanged += OnDataChanged;
        _exportDialogService = new ExportDialogService();
        // These commands start their work and drop the returned task; errors from the service
        // calls are reported inside each method.
        CreateNewAgentCommand = new RelayCommand(item => { _ = CreateNewAgent(); });
        EditCommand = new RelayCommand(item => { _ = EditAgentAsync(item as MCPAgentItem); });
        DeleteCommand = new RelayCommand(item => { _ = RemoveMCPAgentAsync(item as MCPAgentItem); });
        PreviousPageCommand = new RelayCommand(_ => PreviousPage(), _ => CanGoToPreviousPage());
        NextPageCommand = new RelayCommand(_ => NextPage(), _ => CanGoToNextPage());
        ImportCommand = new RelayCommand(async _ => await ImportAgentConfigAsync());
        // Export is only enabled while some row on the current page is selected; the IsSelected
        // handler re-queries it.
        ExportCommand = new RelayCommand(async _ => await ExportAgentConfigAsync(), CanExportAgentConfig);
        NavigateToMCPServerListCommand = new RelayCommand(_ => Navigate?.Invoke(typeof(MCPServerListViewModel), null));
        NavigateToMCPMarketplaceCommand = new RelayCommand(_ => Navigate?.Invoke(typeof(MCPMarketplaceViewModel), null));
        NavigateToParametersConfigCommand = new RelayCommand(_ => Navigate?.Invoke(typeof(ParametersConfigViewModel), null));
        SortCommand = new RelayCommand(ExecuteSort);
        HideColumnCommand = new RelayCommand(ExecuteHideColumn);
        // Fills the first page as soon as the view model exists.
        UpdateDisplayList();
    }
    #endregion

    private void OnServerDataChanged(object? sender, EventArgs e)
    {
        OnDataChanged();
    }

    private void OnDataChanged()
    {
        // The rebuild runs on the UI thread, which the grid's bound collection belongs to,
        // whichever thread raised the service event.
        Application.Current.Dispatcher.Invoke(() => UpdateDisplayList());
    }

    private void ExecuteSort(object parameter)
    {
        // Expects an object array of the column name followed by a ListSortDirection; any other
        // shape is ignored.
        if (parameter is object[] parameters && parameters.Length >= 2)
        {
            var column = parameters[0] as string;
            var direction = (ListSortDirection)parameters[1];

            if (column != null)
            {
                _sortColumn = column;
                _sortDirection = direction;
                UpdateDisplayList();
            }
        }
    }
    private void ExecuteHideColumn(object parameter)
    {
        if (parameter is DataGridColumn column)
        {
            // Acts on the grid column object passed from the view, so the hidden state lives in
            // the view and not in this model.
            column.Visibility = Visibility.Collapsed;
        }
    }
    /// <summary>
    /// Rebuilds the visible page from scratch: fetch running agents, detach and clear old rows,
    /// sort, count, clamp the page, then add the slice.
    /// </summary>
    private async void UpdateDisplayList()
    {
        var activeAgents = await _mcpService.GetActiveMCPAgentsAsync();
        // When the service returns no status, an empty name list is used, so every agent on the
        // page shows as not started.
        var activeAgentNames = activeAgents?.Names ?? new RepeatedField<string>();

        // Clear raises a reset that carries no old items, so the collection-changed handler cannot
        // detach them; without this loop the rows would keep a stale handler.
        foreach (var item in DisplayMCPAgentList)
        {
            item.PropertyChanged -= OnMCPAgentItemPropertyChanged;
        }

        DisplayMCPAgentList.Clear();

        IEnumerable<MCPAgentItem> mcpAgents = _mcpService.GetMCPAgentsList();

        if (!string.IsNullOrEmpty(_sortColumn))
        {
            Func<MCPAgentItem, object> mcpServerList;
            if (_sortColumn == "Name")
            {
                mcpServerList = i => i.Name;
            }
            else if (_sortColumn == "Description")
            {
                mcpServerList = i => i.Description;
            }
            else if (_sortColumn == "SystemPrompt")
            {
                mcpServerList = i => i.SystemPrompt;
            }
            else if (_sortColumn == "MCPServers")
            {
                mcpServerList = i => i.MCPServers;
            }
            else if (_sortColumn == "IsAvailable")
            {
                mcpServerList = i => i.IsAvailable;
            }
            else
            {
                // An unknown column name falls back to sorting by Name.
                mcpServerList = i => i.Name;
            }

            mcpAgents = _sortDirection == ListSortDirection.Ascending
                ? mcpAgents.OrderBy(mcpServerList)
                : mcpAgents.OrderByDescending(mcpServerList);
        }
        // The full sorted list is counted before slicing, so TotalItems and the page count reflect
        // all agents, not just one page.
        var sortedList = mcpAgents.ToList();
        TotalItems = sortedList.Count;
        // A shorter list (say the last page's only agent was deleted) goes back to its last page.
        if (CurrentPage > TotalPages && TotalPages > 0) CurrentPage = TotalPages;
        // Page 3 at 20 per page skips 40 agents and takes up to the next 20.
        var pagedItems = sortedList.Skip((CurrentPage - 1) * PageSize).Take(PageSize);
        foreach (var item in pagedItems)
        {
            // Running state is refreshed for each agent on the page from the names fetched at the
            // start of this rebuild.
            item.IsStarted = activeAgentNames.Contains(item.Name);
            DisplayMCPAgentList.Add(item);
        }
        // The header checkbox follows the rebuilt page.
        UpdateSelectionStatus();
    }

    private async Task CreateNewAgent()
    {
        var mcpServerList = _mcpService.GetMCPServersList();
        var allAgentNames = _mcpService.GetMCPAgentsList().Select(a => a.Name).ToList();
        // An agent needs at least one server, so with none configured the user is offered the
        // server list instead of the create dialog.
        if (mcpServerList.Count == 0)
        {
            var isGoToConfirmed = await _dialogService.ShowDialogAsync<NoServersFoundDialogViewModel, bool>(viewModel => { });
            if (isGoToConfirmed)
            {
                NavigateToMCPServerListCommand.Execute(null);
            }
            return;
        }

        var newMCPAgentItem = await _dialogService.ShowDialogAsync<NewMCPAgentDialogViewModel, MCPAgentItem>(
            viewModel =>
            {
                viewModel.Title = "New MCP Agent";
                viewModel.ConfirmButtonText = "Create";
                // Every existing name is forbidden, so the dialog can reject a duplicate before it
                // reaches the service.
                viewModel.ForbiddenNames = allAgentNames;
                viewModel.LoadServers(mcpServerList);
            });
        if (newMCPAgentItem != null)
        {
            try
            {
                await _mcpService.AddMCPAgentAsync(newMCPAgentItem);
                UpdateDisplayList();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Failed to add Agent: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }


    private async Task EditAgentAsync(MCPAgentItem item)
    {
        if (item == null) return;
        var mcpAgentList = _mcpService.GetMCPAgentsList();
        var mcpServerList = _mcpService.GetMCPServersList();
        // The edited agent's own name stays allowed by excluding it by Id; all other names remain
        // forbidden.
        var otherNames = mcpAgentList.Where(a => a.Id != item.Id).Select(a => a.Name).ToList();
        var result = await _dialogService.ShowDialogAsync<NewMCPAgentDialogViewModel, MCPAgentItem>(
            viewModel =>
            {
                viewModel.Title = "Edit MCP Agent";
                viewModel.ConfirmButtonText = "Submit";
                viewModel.ForbiddenNames = otherNames;
                viewModel.LoadData(item, mcpAgentList, mcpServerList);
            });

        if (result != null)
        {
            try
            {
                await _mcpService.EditMCPAgentAsync(result);
                UpdateDisplayList();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Failed to edit Agent: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
    private async Task RemoveMCPAgentAsync(MCPAgentItem item)
    {
        if (item == null)
            return;

        // Nothing is removed unless the user confirms; a cancelled dialog returns false.
        var isConfirmed = await _dialogService.ShowDialogAsync<AlertYNDialogViewModel, bool>(vm =>
            {
                vm.Title = "Delete the Agent";
                vm.Message = $"This will delete \"{item.Name}\" and simultaneously remove it from the chat's MCP agent list.";
                vm.YesButtonText = "Delete";
                vm.NoButtonText = "Cancel";
            });
        if (isConfirmed)
        {
            try
            {
                await _mcpService.RemoveMCPAgentAsync(item);
                UpdateDisplayList();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Failed to delete Agent: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }

    /// <summary>
    /// Attaches the property handler to rows as they are added and detaches it from rows removed
    /// one by one.
    /// </summary>
    private void OnDisplayListCollectionChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        if (e.NewItems != null)
        {
            foreach (MCPAgentItem item in e.NewItems)
            {
                item.PropertyChanged += OnMCPAgentItemPropertyChanged;
            }
        }
        if (e.OldItems != null)
        {
            foreach (MCPAgentItem item in e.OldItems)
            {
                item.PropertyChanged -= OnMCPAgentItemPropertyChanged;
            }
        }
    }
    private async void OnMCPAgentItemPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(MCPAgentItem.IsAvailable))
        {
            // Turning an agent unavailable both stores the flag in the service and stops the agent
            // if it is currently running.
            if (sender is not MCPAgentItem item) return;
            if (sender is MCPAgentItem changedItem)
            {
                _mcpService.UpdateAgentAvailability(changedItem.Id, changedItem.IsAvailable);

                if (item.IsAvailable == false)
                {
                    await HandleStopAgentIfRunning(item);
                }
            }
        }
        else if (e.PropertyName == nameof(MCPAgentItem.IsSelected))
        {
            (ExportCommand as RelayCommand)?.RaiseCanExecuteChanged();
            // Keeps the header checkbox in step when a single row is ticked or cleared.
            UpdateSelectionStatus();
        }
    }

    private async Task HandleStopAgentIfRunning(MCPAgentItem item)
    {
        try
        {
            // Asks the service again rather than trusting IsStarted, and matches running agents by
            // name. Any failure is swallowed, and IsStarted is only cleared when the stop call
            // reports success.
            var status = await _mcpService.GetActiveMCPAgentsAsync();
            if (status != null && status.Names.Contains(item.Name))
            {
                var response = await _mcpService.StopMCPAgentAsync(item.Name);
                if (response.Success)
                {
                    item.IsStarted = false;
                }
            }
        }
        catch (Exception)
        {
        }
    }

    private void UpdateSelectionStatus()
    {
        // An empty page counts as not all selected, so the header checkbox is unchecked when there
        // are no rows.
        var allSelected = DisplayMCPAgentList.Any() && DisplayMCPAgentList.All(i => i.IsSelected);
        // Writes through SetProperty on the field, not the IsAllSelected setter, so this state is
        // not pushed back onto every row.
        SetProperty(ref _isAllSelected, allSelected, nameof(IsAllSelected));
    }


    private async Task ImportAgentConfigAsync()
    {
        // A cancelled dialog yields no path, and an empty or null JSON list ends the import
        // without a message.
        var filePath = _exportDialogService.ShowOpenDialog("JSON files (*.json)|*.json");
        if (string.IsNullOrEmpty(filePath)) return;
        try
        {
            var json = await File.ReadAllTextAsync(filePath);
            var importList = JsonConvert.DeserializeObject<List<ExportedAgentDto>>(json);
            if (importList == null || !importList.Any()) return;
            int successCount = 0;
            // Imported servers are matched to existing ones by name; a match reuses that server's
            // Id instead of adding a copy.
            var currentServers = _mcpService.GetMCPServersList();
            foreach (var agentDto in importList)
            {
                var newServerIds = new RepeatedField<int>();
                foreach (var serverDto in agentDto.RelatedServers)
                {
                    MCPServerItem? existingServer = currentServers
                                .FirstOrDefault(s => s.Name == serverDto.Name);
                    if (existingServer != null)
                    {
                        newServerIds.Add(existingServer.Id);
                    }
                    else
                    {
                        var newServerItem = new MCPServerItem
                        {
                            Name = serverDto.Name,
                            Command = serverDto.Command,
                            Url = serverDto.Url,
                            Args = serverDto.Args,
                            Env = serverDto.Env
                        };
                        try
                        {

                            // A new server's Id is only known after the service reloads, so the
                            // list is re-read and searched by name. If adding fails or throws, the
                            // agent is still imported without that server.
                            var addResult = await _mcpService.AddMCPServerAsync(newServerItem);
                            if (addResult.Success)
                            {
                                await _mcpService.InitializeAsync();
                                var addedServerInDb = _mcpService.GetMCPServersList()
                                            .FirstOrDefault(s => s.Name == newServerItem.Name);

                                if (addedServerInDb != null)
                                {
                                    newServerIds.Add(addedServerInDb.Id);
                                }
                                currentServers = _mcpService.GetMCPServersList();
                            }
                            currentServers = _mcpService.GetMCPServersList();
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
                try
                {
                    // Looks each collected Id up in the refreshed list; for Ids 3 and 7 naming
                    // "fs" and "web" this gives "fs, web", and Ids not found are dropped.
                    string serverNames = string.Join(", ", newServerIds
                        .Select(id => currentServers.FirstOrDefault(s => s.Id == id)?.Name)
                        .Where(n => !string.IsNullOrEmpty(n)));

                    // An Id of 0 is passed for the new agent; a failed or throwing add is skipped
                    // without stopping the rest of the file.
                    var newAgentItem = new MCPAgentItem(0, agentDto.Name, agentDto.Description, agentDto.SystemPrompt, newServerIds, serverNames);

                    if ((await _mcpService.AddMCPAgentAsync(newAgentItem)).Success)
                        successCount++;
                }
                catch (Exception)
                {
                }
            }
            UpdateDisplayList();
            // The count covers only agents the service accepted, so it can be lower than the
            // number in the file.
            MessageBox.Show($"Imported {successCount} agents successfully.", "Import Success", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show("Import failed: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private async Task ExportAgentConfigAsync()
    {
        // Only rows on the current page can be exported, since the display list holds just that
        // page.
        var selectedAgents = DisplayMCPAgentList.Where(a => a.IsSelected).ToList();
        if (!selectedAgents.Any()) return;
        var exportList = new List<ExportedAgentDto>();
        var allMcpServers = _mcpService.GetMCPServersList();
        foreach (var agentItem in selectedAgents)
        {
            var agentDto = new ExportedAgentDto
            {
                Name = agentItem.Name,
                Description = agentItem.Description,
                SystemPrompt = agentItem.SystemPrompt,
                RelatedServers = []
            };
            foreach (var serverId in agentItem.ServerIds)
            {
                // Server Ids with no matching configured server are left out of the exported
                // agent.
                var relatedServer = allMcpServers.FirstOrDefault(s => s.Id == serverId);
                if (relatedServer != null)
                {
                    // Environment values are written as an empty string, so the file carries none,
                    // and servers created from it on import get that empty value.
                    agentDto.RelatedServers.Add(new ExportedServerDto
                    {
                        Name = relatedServer.Name,
                        Type = relatedServer.Type,
                        Command = relatedServer.Command,
                        Url = relatedServer.Url,
                        Args = relatedServer.Args,
                        Env = string.Empty
                    });
                }
            }
            exportList.Add(agentDto);
        }
        // The suggested file name carries the local date and time to the second.
        var defaultFileName = $"agents_export_{DateTime.Now:yyyyMMdd_HHmmss}.json";
        var filePath = _exportDialogService.ShowSaveDialog(defaultFileName, "JSON files (*.json)|*.json");
        if (!string.IsNullOrEmpty(filePath))
        {
            try
            {
                var json = JsonConvert.SerializeObject(exportList, Formatting.Indented);
                await File.WriteAllTextAsync(filePath, json);
                MessageBox.Show($"Successfully exported {exportList.Count} agents.", "Export Success", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Export failed: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
    public void OnNavigatedTo(object parameter)
    {
        // Coming back to this screen re-reads the agents, so changes made on other screens show
        // up.
        UpdateDisplayList();
    }

    private bool CanExportAgentConfig(object parameter)
    {
        return DisplayMCPAgentList.Any(item => item.IsSelected);
    }

    private void PreviousPage()
    {
        CurrentPage--;
        UpdateDisplayList();
    }
    /// <summary>
    /// The page number starts at 1, so Previous stays disabled on the first page.
    /// </summary>
    private bool CanGoToPreviousPage() => CurrentPage > 1;
    private void NextPage()
    {
        CurrentPage++;
        UpdateDisplayList();
    }
    /// <summary>
    /// With no agents TotalPages is 0, so Next stays disabled as well.
    /// </summary>
    private bool CanGoToNextPage() => CurrentPage < TotalPages;
    /// <summary>
    /// Detaches from the service events and from the service's agent items (a late rebuild no
    /// longer attaches either). Without this, the service keeps the view model reachable, it keeps
    /// refreshing after it leaves the screen, and every visit adds a handler to the shared agents.
    /// </summary>
    public void Dispose()
    {
        _mcpService.ServerDataChanged -= OnServerDataChanged;
        _mcpService.OnAgentDataChanged -= OnDataChanged;
        DisplayMCPAgentList.CollectionChanged -= OnDisplayListCollectionChanged;
        foreach (var item in DisplayMCPAgentList) item.PropertyChanged -= OnMCPAgentItemPropertyChanged;
    }
}
