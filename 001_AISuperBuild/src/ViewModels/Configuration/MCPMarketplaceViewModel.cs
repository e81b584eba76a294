/*
 * Backs a marketplace page that lists MCP servers from a remote catalog, lets the user search,
 * sort and page through them, and adds or removes the matching local server configuration. Catalog
 * data flows from McpDataService into _allServerItems. ApplyFiltersAndSort narrows and orders it
 * into _filteredServerItems, and UpdatePagedList copies one page slice into PagedServerList for
 * display. The constructor starts InitializeAsync without awaiting it; that may show a reminder
 * dialog before the first fetch, and _isInitialized keeps source changes from fetching until it
 * has finished. Install and remove go through IMCPService, which matches local servers to catalog
 * items by a server name ending in an underscore plus the item Id, and results appear as toast
 * messages that expire after three seconds.
 */
using AISuperBuild.Commands;
using AISuperBuild.Models;
using AISuperBuild.Services.Configuration;
using AISuperBuild.Services.Dialog;
using AISuperBuild.Services.MCP;
using AISuperBuild.ViewModels.Dialogs;
using Google.Protobuf.Collections;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;

namespace AISuperBuild.ViewModels.Configuration;

/// <summary>
/// View model for the marketplace page. Every change to search text, sort option, page or page size
/// flows back through ApplyFiltersAndSort or UpdatePagedList, so the visible page always derives
/// from _allServerItems.
/// </summary>
public class MCPMarketplaceViewModel : BaseViewModel, INavigationAware
{
    /// <summary>
    /// The host supplies this callback, which takes a target view-model type and an optional
    /// parameter; the two navigation commands call it with null as the parameter.
    /// </summary>
    public required Action<Type, object?> Navigate { get; set; }

    #region Properties

    /// <summary>
    /// 匹配后的 MCP Marketplace 列表
    /// </summary>
    public ObservableCollection<MCPMarketplaceItem> ServerList
    {
        get => _serverList;
        set => SetProperty(ref _serverList, value);
    }

    /// <summary>
    /// 当前页的服务列表
    /// </summary>
    public ObservableCollection<MCPMarketplaceItem> PagedServerList { get; } = new ObservableCollection<MCPMarketplaceItem>();

    /// <summary>
    /// 过滤后的 MCP Marketplace 列表
    /// </summary>
    private List<MCPMarketplaceItem> _filteredServerItems = new();
    /// <summary>
    /// Gives the configured servers and agents, and adds or removes servers on install and remove.
    /// </summary>
    private readonly IMCPService _mcpService;

    /// <summary>
    /// 当前的展示页码
    /// </summary>
    private int _currentPage = 1;

    /// <summary>
    /// 每页的大小
    /// </summary>
    private int _pageSize = 20;
    /// <summary>
    /// Holds the McpSettings reminder flag, which CheckAndShowReminder reads and may turn off and
    /// save.
    /// </summary>
    private readonly SettingsService _settingsService;
    private readonly IDialogService _dialogService;
    /// <summary>
    /// Set only after InitializeAsync has handled the reminder dialog. Until then, changing
    /// SelectedMcpSource does not fetch, so the constructor's own selection of the first source
    /// does not start a request alongside InitializeAsync's.
    /// </summary>
    private bool _isInitialized = false;
    private ObservableCollection<McpSourceItem> _mcpSourceList;
    private McpSourceItem? _selectedMcpSource;
    private string _searchText;
    private bool _isRefreshing;
    private bool _hasFetchError;
    private int _totalItems;
    /// <summary>
    /// Created once per view model in the constructor and shared by the catalog listing request and
    /// both lookups by Id.
    /// </summary>
    private readonly HttpClient _httpClient;
    /// <summary>
    /// Read only by FetchModelscopeMcpServersAsync; the two by-Id methods build their own local url
    /// from the same ApiUrl plus the escaped Id.
    /// </summary>
    private string url = McpDataService.ApiUrl;
    private ObservableCollection<MCPMarketplaceItem> _serverList = new();
    /// <summary>
    /// The constructor writes this field directly, so the setter's re-sort does not run while the
    /// sort list is being filled.
    /// </summary>
    private McpSortOption _mcpItemSortListSelection;

    /// <summary>
    /// 全部的 MCP Marketplace 列表
    /// </summary>
    private List<MCPMarketplaceItem> _allServerItems = new();
    /// <summary>
    /// MCP Marketplace Toast 通知集合
    /// </summary>
    public ObservableCollection<ToastNotification> ToastMessages { get; } = new();

    /// <summary>
    /// 每页展示数量预设
    /// </summary>
    public List<int> PageSizeOptions { get; } = new List<int> { 20, 50, 100 };

    /// <summary>
    /// MCP 服务器查询排序选项
    /// </summary>
    public ObservableCollection<McpSortOption> MCPItemSortList { get; } = new();

    /// <summary>
    /// 市场源列表
    /// </summary>
    public ObservableCollection<McpSourceItem> McpSourceList
    {
        get => _mcpSourceList;
        set => SetProperty(ref _mcpSourceList, value);
    }

    /// <summary>
    /// 当前选中的 MCP 市场源
    /// </summary>
    public McpSourceItem? SelectedMcpSource
    {
        get => _selectedMcpSource;
        set
        {
            // SetProperty returns true only when the value actually changes, so re-selecting the
            // current source neither clears nor fetches.
            if (SetProperty(ref _selectedMcpSource, value))
            {
                // Choosing the docker source drops the loaded items, empties the page and stops the
                // busy state without fetching.
                if (value?.Value == "docker")
                {
                    _allServerItems.Clear();
                    // With an empty source list this yields TotalItems 0, an empty page and the "0
                    // of 0" pagination text.
                    ApplyFiltersAndSort();
                    IsRefreshing = false;
                }
                else if (_isInitialized)
                {
                    // Not awaited; FetchDataAsync catches its own errors and reports them through
                    // HasFetchError.
                    _ = FetchDataAsync();
                }
            }
        }
    }

    /// <summary>
    /// 市场视图的搜索文字
    /// </summary>
    public string SearchText
    {
        get => _searchText;
        set
        {
            if (SetProperty(ref _searchText, value))
            {
                // Each change re-filters the full list and returns to page 1.
                ApplyFiltersAndSort();
            }
        }
    }

    /// <summary>
    /// 指示是否正在和服务器通信
    /// </summary>
    public bool IsRefreshing
    {
        get => _isRefreshing;
        set
        {
            // RefreshCommand's CanExecute reads IsRefreshing, so the command is told to re-query
            // and the refresh button greys out during a fetch.
            if (SetProperty(ref _isRefreshing, value))
            {
                (RefreshCommand as RelayCommand)?.RaiseCanExecuteChanged();
            }
        }
    }

    /// <summary>
    /// 指示是否与服务器通信发生错误
    /// </summary>
    public bool HasFetchError
    {
        get => _hasFetchError;
        set => SetProperty(ref _hasFetchError, value);
    }

    /// <summary>
    /// 过滤后的服务数量
    /// </summary>
    public int TotalItems
    {
        get => _totalItems;
        private set
        {
            if (SetProperty(ref _totalItems, value))
            {
                // TotalPages and PaginationText are computed from TotalItems and have no backing
                // fields, so their change notices are raised here.
                OnPropertyChanged(nameof(TotalPages));
                OnPropertyChanged(nameof(PaginationText));
            }
        }
    }

    /// <summary>
    /// 当前展示的列表页码
    /// </summary>
    public int CurrentPage
    {
        get => _currentPage;
        set
        {
            // Both page commands' CanExecute depend on CurrentPage, so they are re-queried before
            // the new slice is built.
            if (SetProperty(ref _currentPage, value))
            {
                (PreviousPageCommand as RelayCommand)?.RaiseCanExecuteChanged();
                (NextPageCommand as RelayCommand)?.RaiseCanExecuteChanged();
                UpdatePagedList();
            }
        }
    }

    /// <summary>
    /// 加载每页展示的个数
    /// </summary>
    public int PageSize
    {
        get => _pageSize;
        set
        {
            if (SetProperty(ref _pageSize, value))
            {
                // Going back to page 1 keeps the start index inside the list for the new size. The
                // setter rebuilds the slice only if the page was not already 1, so the explicit
                // call below makes sure the slice is rebuilt either way.
                CurrentPage = 1;
                UpdatePagedList();
            }
        }
    }

    /// <summary>
    /// 可用的页码数量
    /// </summary>
    public int TotalPages
    {
        get
        {
            // Example: 45 items at 20 per page gives 45 / 20 = 2.25, which rounds up to 3 pages.
            // Zero items gives 0 pages.
            return (int)Math.Ceiling((double)TotalItems / PageSize);
        }
    }

    /// <summary>
    /// 展示页码范围和服务数量
    /// </summary>
    public string PaginationText
    {
        get
        {
            if (TotalItems == 0) return "0 of 0";

            // Example: page 3, size 20, 45 items gives start 41 and end Min(60, 45) = 45, shown as
            // "41-45 of 45".
            int start = (CurrentPage - 1) * PageSize + 1;
            int end = Math.Min(CurrentPage * PageSize, TotalItems);
            return $"{start}-{end} of {TotalItems}";
        }
    }

    /// <summary>
    /// 当前选择的 MCP 排序选项
    /// </summary>
    public McpSortOption MCPItemSortListSelection
    {
        get => _mcpItemSortListSelection;
        set
        {
            if (SetProperty(ref _mcpItemSortListSelection, value))
            {
                ApplyFiltersAndSort();
            }
        }
    }

    public ICommand InstallCommand { get; }
    public ICommand RefreshCommand { get; }
    public ICommand OpenLinkCommand { get; }
    public ICommand OpenDockerHubCommand { get; }
    public ICommand NextPageCommand { get; }
    public ICommand PreviousPageCommand { get; }
    public ICommand NavigateToAgentManagementCommand { get; }
    public ICommand NavigateToMCPServerListCommand { get; }
    public ICommand CloseNotificationCommand { get; }

    #endregion

    /// <summary>
    /// 构造函数，初始化视图模型
    /// </summary>
    public MCPMarketplaceViewModel(IMCPService mcpService, SettingsService settingsService, IDialogService dialogService)
    {
        _mcpService = mcpService;
        _settingsService = settingsService;
        _dialogService = dialogService;
        // A single client is kept for this view model rather than one per request.
        _httpClient = new HttpClient();

        // The Value strings are what the SelectedMcpSource setter and InitializeAsync compare
        // against; "docker" is the source that never fetches.
        McpSourceList = new ObservableCollection<McpSourceItem>
        {
            new McpSourceItem { Name = "ModelScope", Value = "modelscope", Icon = "Icon.MCPSource.ModelScope" },
            new McpSourceItem { Name = "Docker MCP Hub", Value = "docker", Icon = "Icon.MCPSource.DockerMCPHub" }
        };
        // Runs the SelectedMcpSource setter. _isInitialized is still false and the first source is
        // not "docker", so nothing is fetched here.
        SelectedMcpSource = McpSourceList.FirstOrDefault();

        // Created before InitializeAsync starts, because when no reminder is shown the first fetch
        // sets IsRefreshing before the constructor returns, and that setter notifies this command.
        RefreshCommand = new RelayCommand(
            async _ => await RefreshDataAsync(),
            _ => !IsRefreshing);

        // Not awaited, so the constructor returns while the reminder dialog or the first fetch is
        // still pending.
        _ = InitializeAsync();

        // The parameter is the row's item. Installed items go to removal, which may ask for
        // confirmation, and the others go to install. Any other parameter type is ignored.
        InstallCommand = new RelayCommand(async obj =>
        {
            if (obj is MCPMarketplaceItem item)
            {
                if (item.IsInstalled)
                {
                    await RemoveAsync(item);
                }
                else
                {
                    await InstallAsync(item);
                }
            }
        });

        // The parameter is an item Id string, which OpenLink appends to the server page address.
        OpenLinkCommand = new RelayCommand(obj =>
        {
            if (obj is string url)
            {
                OpenLink(url);
            }
        });

        // Opens the hub page through shell execute, which launches the default browser; a failure
        // to launch is swallowed.
        OpenDockerHubCommand = new RelayCommand(_ =>
        {
            try
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = "https://hub.docker.com/mcp",
                    UseShellExecute = true
                });
            }
            catch (Exception)
            {
                // ignore
            }
        });

        // These CanExecute delegates are re-queried through RaiseCanExecuteChanged from the
        // CurrentPage setter and UpdatePagedList.
        PreviousPageCommand = new RelayCommand(_ => PreviousPage(), _ => CanGoToPreviousPage());
        NextPageCommand = new RelayCommand(_ => NextPage(), _ => CanGoToNextPage());

        NavigateToAgentManagementCommand = new RelayCommand(_ =>
        {
            Navigate?.Invoke(typeof(AgentManagementViewModel), null);
        });
        NavigateToMCPServerListCommand = new RelayCommand(_ =>
        {
            Navigate?.Invoke(typeof(MCPServerListViewModel), null);
        });

        // Lets the user dismiss a toast before its three-second timer runs out; the later Remove
        // in ShowNotification then finds nothing and changes nothing.
        CloseNotificationCommand = new RelayCommand(obj =>
        {
            if (obj is ToastNotification notification)
            {
                ToastMessages.Remove(notification);
            }
        });

        // ApplyFiltersAndSort compares these Value strings. Any value other than "name" falls back
        // to sorting by view count, highest first.
        MCPItemSortList.Add(new McpSortOption { Name = "Viewers (High-Low)", Value = "views" });
        MCPItemSortList.Add(new McpSortOption { Name = "Server Name (A-Z)", Value = "name" });
        _mcpItemSortListSelection = MCPItemSortList.First();
    }

    /// <summary>
    /// 异步初始化方法
    /// </summary>
    private async Task InitializeAsync()
    {
        // The reminder dialog is awaited first, so it appears before any catalog data loads.
        await CheckAndShowReminder();
        _isInitialized = true;
        // Skips the fetch for the docker source, and also when a fetch is already running.
        if (SelectedMcpSource?.Value != "docker" && !IsRefreshing)
        {
            await FetchDataAsync();
        }
    }

    /// <summary>
    /// Adds the toast on the UI thread through Dispatcher.Invoke and removes it three seconds
    /// later, so it can be called from any thread. The callers in this class do not await it, so
    /// the removal runs later as a continuation.
    /// </summary>
    public async Task ShowNotification(string serverName, string message, NotificationType type)
    {
        var notification = new ToastNotification
        {
            ServerName = serverName,
            Message = message,
            Type = type,
        };
        Application.Current.Dispatcher.Invoke(() =>
        {
            ToastMessages.Add(notification);
        });

        // 3秒后自动移除通知
        await Task.Delay(3000);
        Application.Current.Dispatcher.Invoke(() =>
        {
            ToastMessages.Remove(notification);
        });
    }

    /// <summary>
    /// 检查是否显示提醒对话框
    /// </summary>
    private async Task CheckAndShowReminder()
    {
        // When the setting is off, no dialog is shown and loading goes ahead at once.
        if (!_settingsService.McpSettings.ShowMCPMarketplaceReminder)
        {
            return;
        }

        ReminderDialogViewModel? vmInstance = null;
        // The configure callback captures the dialog's view model, so its DontRemindMeAgain choice
        // can be read after the dialog closes.
        var result = await _dialogService.ShowDialogAsync<ReminderDialogViewModel, bool>(vm => vmInstance = vm);

        // The setting is turned off and saved only when the dialog returns true and the box was
        // ticked.
        if (result && vmInstance != null && vmInstance.DontRemindMeAgain)
        {
            _settingsService.McpSettings.ShowMCPMarketplaceReminder = false;
            _settingsService.SaveSettings();
        }
    }

    /// <summary>
    /// 获取数据并更新视图
    /// </summary>
    private async Task FetchDataAsync(bool forceRefresh = false)
    {
        try
        {
            IsRefreshing = true;
            // Each attempt clears the error flag, so a successful retry hides an earlier error.
            HasFetchError = false;
            // RefreshDataAsync passes true here; the initial load and source changes use the
            // default false.
            var items = await McpDataService.Instance.GetMarketplaceItemsAsync(forceRefresh);

            // The catalog items, the installed flags and the bound collections are updated on the
            // UI thread, because the continuation after the await may run elsewhere.
            Application.Current.Dispatcher.Invoke(() =>
            {
                var configuredServers = _mcpService.GetMCPServersList();
                foreach (var item in items)
                {
                    // Compare loosely to avoid formatting mismatches
                    item.IsInstalled = configuredServers.Any(s =>
                        !string.IsNullOrEmpty(s.ServerName) &&
                        s.ServerName.EndsWith("_" + item.Id));
                }

                // Replaces the previous list rather than merging with it.
                _allServerItems = items;
                ApplyFiltersAndSort();
            });
        }
        catch (Exception)
        {
            // Any exception, including one thrown inside the dispatcher callback, sets the flag;
            // _allServerItems is then left as it was before this call.
            HasFetchError = true;
        }
        finally
        {
            IsRefreshing = false;
        }
    }

    /// <summary>
    /// 通过 REST API 获取 ModelScope MCP 服务器列表
    /// </summary>
    public async Task<string> FetchModelscopeMcpServersAsync(int pageNumber, int pageSize, string category, string search)
    {
        // Every request carries is_hosted set to true; category is added only when it is
        // non-empty.
        var filter = new Dictionary<string, object>
        {
            { "is_hosted", true }
        };
        if (!string.IsNullOrEmpty(category))
        {
            filter["category"] = category;
        }

        // Serialized as an anonymous object, so the JSON keys are exactly these snake_case
        // property names.
        var requestBody = new
        {
            type = 1,
            filter = filter,
            page_number = pageNumber,
            page_size = pageSize,
            search = search
        };

        var content = new StringContent(JsonConvert.SerializeObject(requestBody), Encoding.UTF8, "application/json");
        // Sends a PUT with the JSON body to the catalog URL held in the url field.
        var request = new HttpRequestMessage(HttpMethod.Put, url) { Content = content };
        request.Headers.Add("Accept", "application/json");
        request.Headers.Add("User-Agent", "IntelAIA/2.2.0");

        try
        {
            using (var response = await _httpClient.SendAsync(request))
            {
                // A non-success status throws and is caught below, so the caller gets an empty
                // string for any failure as well as for an empty body.
                response.EnsureSuccessStatusCode();
                return await response.Content.ReadAsStringAsync();
            }
        }
        catch (HttpRequestException)
        {
            // ignore
            return string.Empty;
        }
        catch (Exception)
        {
            // ignore
            return string.Empty;
        }
    }

    /// <summary>
    /// 通过指定的 ID 解析 MCP 服务器详情并添加到管理清单
    /// </summary>
    public async Task<bool> FetchModelscopeMcpByIdAsync(string id)
    {
        // These stay empty unless an mcpServers entry is found below, and the MCPServerItem is
        // built from whatever they hold at that point.
        string serverName = string.Empty;
        string command = string.Empty;
        string args = string.Empty;

        // Escaping keeps characters such as '/' in the Id inside a single path segment.
        string url = McpDataService.ApiUrl + "/" + Uri.EscapeDataString(id);
        var request = new HttpRequestMessage(HttpMethod.Get, url);
        request.Headers.Add("Accept", "application/json");
        request.Headers.Add("User-Agent", "IntelAIA/2.2.0");

        try
        {
            using (var response = await _httpClient.SendAsync(request))
            {
                response.EnsureSuccessStatusCode();
                var responseString = await response.Content.ReadAsStringAsync();
                var json = JObject.Parse(responseString);
                var data = json["data"];

                if (data != null)
                {
                    var serverConfig = data["server_config"];
                    // The expected shape is data.server_config as an array whose first object has
                    // an mcpServers object mapping names to objects with command and args.
                    if (serverConfig is JArray configArray && configArray.Count > 0)
                    {
                        var firstConfig = configArray[0] as JObject;
                        var firstProperty = firstConfig.Properties().FirstOrDefault();
                        if (firstProperty != null)
                        {
                            var serverId = firstProperty.Name;
                            var serverData = firstProperty.Value;
                        }
                        var mcpServers = (firstConfig?["mcpServers"]) as JObject;
                        if (mcpServers != null)
                        {
                            foreach (var property in mcpServers.Properties())
                            {
                                var serverConfigValue = property.Value;
                                var commandToken = serverConfigValue["command"]?.ToString();
                                command = commandToken;
                                var argsToken = serverConfigValue["args"]?.ToString(Formatting.None);
                                // Example: entry name "fetch" with id "abc" gives "fetch_abc", the
                                // suffix form that FetchDataAsync and RemoveAsync match on.
                                serverName = string.Join("_", property.Name, id);

                                // Join the "args" array into a string separated by spaces
                                if (serverConfigValue["args"] is JArray argsArray)
                                {
                                    // Example: args ["-y", "pkg"] becomes "-y pkg". When args is
                                    // missing or not an array, args stays empty.
                                    args = string.Join(" ", argsArray.Select(a => a.ToString()));
                                }

                                // Only the first entry in mcpServers is used; any others are
                                // ignored.
                                break; // Just take the first one for simplicity
                            }
                        }
                    }
                }

                // The new entry goes in with Id 0 and empty Url and Env; whether it is saved is up
                // to AddMCPServerAsync.
                var server = new MCPServerItem()
                {
                    Id = 0,
                    ServerName = serverName,
                    Command = command,
                    Args = args,
                    Url = "",
                    Env = ""
                };

                // The method's result depends only on Success from the service; a failed HTTP
                // request or a parse error returns false through the catches instead.
                var result = await _mcpService.AddMCPServerAsync(server);
                if (result.Success)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
        }
        catch (HttpRequestException)
        {
            // ignore
            return false;
        }
        catch (Exception)
        {
            // ignore
            return false;
        }
    }

    /// <summary>
    /// 刷新数据
    /// </summary>
    private async Task RefreshDataAsync()
    {
        // Returns early if a fetch is already running; RefreshCommand's CanExecute blocks this
        // case as well.
        if (IsRefreshing)
        {
            return;
        }

        try
        {
            // 清除所有数据
            _allServerItems.Clear();
            // Empties the visible page straight away. If the fetch then fails, the page stays
            // empty and HasFetchError is set.
            PagedServerList.Clear();

            await FetchDataAsync(forceRefresh: true);
        }
        catch (Exception)
        {
            // ignore
        }
        finally
        {
            await Task.Delay(500);
            IsRefreshing = false;
        }

    }

    /// <summary>
    /// 安装 MCP 工具集
    /// </summary>
    private async Task InstallAsync(MCPMarketplaceItem item)
    {
        // Ignores a null item or one already installing, so repeated clicks do not start a second
        // install.
        if (item == null || item.IsInstalling)
        {
            return;
        }

        try
        {
            item.IsInstallFailed = false;
            // An item that is already installed is removed instead of being installed again.
            if (item.IsInstalled)
            {
                await RemoveAsync(item);
                return;
            }

            item.IsInstalling = true;

            if (!string.IsNullOrEmpty(item.Id))
            {
                // This call both reads the details and adds the server, so false covers an HTTP
                // failure, a parse failure or a rejected add.
                bool content = await FetchModelscopeMcpByIdAsync(item.Id);
                if (content)
                {
                    item.IsInstalled = true;
                    ShowNotification(item.Name, $"Added the MCP server: {item.Name}", NotificationType.Success);
                }
                else
                {
                    // The catch below handles this exception: it marks the install as failed,
                    // clears IsInstalled and shows an error toast.
                    throw new Exception("Failed to fetch MCP details.");
                }
            }
            else
            {
                throw new Exception("Error: Item ID is null or empty.");
            }

            item.IsInstalled = true;
        }
        catch (Exception)
        {
            item.IsInstallFailed = true;
            item.IsInstalled = false;
            ShowNotification(item.Name, $"Failed to add the MCP server: {item.Name}", NotificationType.Error);
        }
        finally
        {
            // Runs on every path, including the early return to removal, so the installing state
            // never stays on.
            item.IsInstalling = false;
        }
    }

    /// <summary>
    /// 删除 MCP 工具集
    /// </summary>
    private async Task RemoveAsync(MCPMarketplaceItem item)
    {
        // Ignores a null item or one already being removed.
        if (item == null || item.IsRemoving) return;

        try
        {
            var localServers = _mcpService.GetMCPServersList();
            var allAgents = _mcpService.GetMCPAgentsList();

            // Looks for the local server by the same "_" + Id suffix rule that FetchDataAsync
            // uses.
            var targetServer = localServers.FirstOrDefault(s => !string.IsNullOrEmpty(s.ServerName) && s.ServerName.EndsWith("_" + item.Id));

            string mcpName;
            if (targetServer != null)
            {
                mcpName = targetServer.ServerName;
            }
            else
            {
                // Fallback: ask the catalog for the name an install would have built, then match
                // that name exactly.
                mcpName = await GetModelScopeMcpNameById(item.Id);
                if (!string.IsNullOrEmpty(mcpName))
                {
                    targetServer = localServers.FirstOrDefault(s => s.ServerName == mcpName);
                }
            }

            // When no local server matches, both confirmations are skipped and
            // RemoveMCPServerAsync is still called with mcpName as found.
            if (targetServer != null)
            {
                // Agents are linked to the server through its numeric Id in their ServerIds.
                var relatedAgents = allAgents.Where(a => a.ServerIds.Contains(targetServer.Id)).ToList();

                // A server that no agent uses needs only a plain confirmation.
                if (relatedAgents.Count == 0)
                {
                    var confirmResult = await _dialogService.ShowDialogAsync<AlertYNDialogViewModel, bool>(vm =>
                    {
                        vm.Title = "Remove the Server";
                        vm.Message = $"This will remove \"{item.Name}\".";
                        vm.YesButtonText = "Remove";
                        vm.NoButtonText = "Cancel";
                    });
                    if (!confirmResult) return;
                }
                else
                {
                    var activeAgentsResponse = await _mcpService.GetActiveMCPAgentsAsync();
                    // A null response counts as no active agents.
                    RepeatedField<string> activeAgentNames = activeAgentsResponse?.Names ?? new RepeatedField<string>();

                    var runningAgents = relatedAgents.Where(a => activeAgentNames.Contains(a.Name)).ToList();

                    // An agent that is both linked and running blocks removal outright; the dialog
                    // only informs and offers no choice.
                    if (runningAgents.Count > 0)
                    {
                        var runningNamesStr = string.Join(", ", runningAgents.Select(a => a.Name));
                        await _dialogService.ShowDialogAsync<AlertDialogViewModel, bool>(vm =>
                        {
                            vm.Title = "Cannot Remove";
                            vm.Message = $"This MCP server is currently applied to the running agent {runningNamesStr} and cannot be deleted";
                        });
                        return;
                    }

                    var confirmResult = await _dialogService.ShowDialogAsync<AlertYNDialogViewModel, bool>(
                        vm =>
                        {
                            vm.Title = "Remove the MCP Server";
                            vm.Message = "This MCP server is applied, are you sure you want to remove it?";
                            vm.YesButtonText = "Remove";
                            vm.NoButtonText = "Cancel";
                        });
                    if (!confirmResult) return;
                }
            }

            // Set only after the confirmations, so cancelling leaves the item's flags as they
            // were.
            item.IsRemoving = true;

            var result = await _mcpService.RemoveMCPServerAsync(mcpName);

            if (!result.Success)
            {
                // On failure the item stays marked as installed, because the server is still
                // configured.
                item.IsInstalled = true;
                item.IsRemoving = false;
                ShowNotification(item.Name, $"Failed to remove the MCP server: {item.Name}", NotificationType.Error);
            }
            else
            {
                item.IsInstalled = false;
                item.IsRemoving = false;
                ShowNotification(item.Name, $"Removed the MCP server: {item.Name}", NotificationType.Success);
            }
        }
        catch (Exception)
        {
            ShowNotification(item.Name, $"Failed to remove the MCP server: {item.Name}", NotificationType.Error);
        }
        finally
        {
            // Resets both flags on every path, including the early returns after a cancelled or
            // blocked dialog.
            item.IsInstalling = false;
            item.IsRemoving = false;
        }
    }

    /// <summary>
    /// Returns the first mcpServers key joined with an underscore and the id, the same naming the
    /// install uses, or an empty string when the data is missing or any error occurs.
    /// </summary>
    public async Task<string> GetModelScopeMcpNameById(string id)
    {
        string url = McpDataService.ApiUrl + "/" + Uri.EscapeDataString(id);
        var request = new HttpRequestMessage(HttpMethod.Get, url);
        request.Headers.Add("Accept", "application/json");
        request.Headers.Add("User-Agent", "IntelAIA/2.2.0");

        try
        {
            using var response = await _httpClient.SendAsync(request);
            response.EnsureSuccessStatusCode();
            var responseString = await response.Content.ReadAsStringAsync();
            var json = JObject.Parse(responseString);
            var data = json["data"];

            if (data != null)
            {
                var serverConfig = data["server_config"];
                if (serverConfig is JArray configArray && configArray.Count > 0)
                {
                    var firstConfig = configArray[0] as JObject;
                    var mcpServers = firstConfig?["mcpServers"] as JObject;
                    if (mcpServers != null)
                    {
                        foreach (var property in mcpServers.Properties())
                        {
                            // Returns on the first property, so only the first entry's name is
                            // ever produced.
                            return string.Join("_", property.Name, id);
                        }
                    }
                }
            }
            return string.Empty;
        }
        catch (HttpRequestException)
        {
            return string.Empty;
        }
        catch (Exception)
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// 打开指定的链接
    /// </summary>
    private void OpenLink(string id)
    {
        // With an empty or null Id no browser is opened.
        if (string.IsNullOrEmpty(id)) return;

        // The Id is appended without escaping.
        var url = "https://www.modelscope.cn/mcp/servers/" + id;

        try
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = url,
                UseShellExecute = true
            });
        }
        catch (Exception)
        {
            // ignore
        }
    }

    /// <summary>
    /// 更新当前页的服务列表
    /// </summary>
    private void UpdatePagedList()
    {
        // Example: page 3 at size 20 skips 40 and takes up to 20. A page past the end gives an
        // empty slice.
        var pagedItems = _filteredServerItems
            .Skip((CurrentPage - 1) * PageSize)
            .Take(PageSize)
            .ToList();

        // Clears and refills the same collection, because PagedServerList is get-only and stays
        // bound to the view.
        PagedServerList.Clear();
        foreach (var item in pagedItems)
        {
            PagedServerList.Add(item);
        }

        // The PaginationText text depends on CurrentPage and PageSize, and their setters do not
        // raise its change notice, so it is raised here.
        OnPropertyChanged(nameof(PaginationText));
        (NextPageCommand as RelayCommand)?.RaiseCanExecuteChanged();
        (PreviousPageCommand as RelayCommand)?.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// 根据搜索条件过滤并排序服务
    /// </summary>
    private void ApplyFiltersAndSort()
    {
        // Always starts from the full list, so a new search replaces the old filter instead of
        // narrowing it further.
        IEnumerable<MCPMarketplaceItem> query = _allServerItems;

        if (!string.IsNullOrWhiteSpace(SearchText))
        {
            // Matching ignores case by lowercasing both sides. An item matches on its name, its
            // author or any tag; a null name, author or tag list is skipped.
            var keyword = SearchText.Trim().ToLower();
            query = query.Where(item =>
                (item.Name != null && item.Name.ToLower().Contains(keyword)) ||
                (item.Author != null && item.Author.ToLower().Contains(keyword)) ||
                (item.Tags != null && item.Tags.Any(tag => tag.ToLower().Contains(keyword)))
            );
        }

        // "name" sorts by Name ascending. Any other value, including a null selection, sorts by
        // ViewCount descending.
        if (MCPItemSortListSelection?.Value == "name")
        {
            query = query.OrderBy(x => x.Name);
        }
        else
        {
            query = query.OrderByDescending(x => x.ViewCount);
        }

        // Materialized once, so later paging only slices this list and never re-runs the filter
        // and sort.
        _filteredServerItems = query.ToList();
        TotalItems = _filteredServerItems.Count;
        // If CurrentPage is already 1, its setter does nothing, so the explicit UpdatePagedList
        // below is needed to show the new results.
        CurrentPage = 1;
        UpdatePagedList();
    }

    /// <summary>
    /// 显示前一页
    /// </summary>
    private void PreviousPage()
    {
        // Reached through PreviousPageCommand, which CanGoToPreviousPage enables only above page
        // 1.
        CurrentPage--;
        UpdatePagedList();
    }

    /// <summary>
    /// 是否可以显示前一页
    /// </summary>
    private bool CanGoToPreviousPage()
    {
        return CurrentPage > 1;
    }

    /// <summary>
    /// 显示下一页
    /// </summary>
    private void NextPage()
    {
        CurrentPage++;
        UpdatePagedList();
    }

    /// <summary>
    /// 是否可以显示下一页
    /// </summary>
    private bool CanGoToNextPage()
    {
        // With zero items TotalPages is 0, so the next-page command stays disabled.
        return CurrentPage < TotalPages;
    }
}
