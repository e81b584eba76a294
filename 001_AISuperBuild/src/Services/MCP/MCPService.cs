/*
 * Keeps in-memory lists of MCP servers and agents fetched from the backend through IClient, plus a
 * set of locally enabled agent ids saved as JSON at a config path. InitializeAsync loads that set
 * first and then refreshes. RefreshDataAsync loads servers before agents because each agent's
 * server names are looked up in the server list. Add, edit and remove calls go to the backend
 * first, then reload or patch the lists and raise ServerDataChanged or OnAgentDataChanged. Load
 * failures are shown in a message box rather than thrown, while the other backend calls, apart
 * from StopMCPAgents, rethrow.
 */
using AISuperBuild.Helpers;
using AISuperBuild.Models;
using AISuperBuild.Services.ClientService;
using Newtonsoft.Json;
using SuperBuilderWinService;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;

namespace AISuperBuild.Services.MCP;

public class MCPService : IMCPService
{
    /// <summary>
    /// Raised after RefreshDataAsync, after a successful server add and after an agent add.
    /// </summary>
    public event EventHandler? ServerDataChanged;
    /// <summary>
    /// Raised when agents are added or removed, or when an agent's local availability changes.
    /// </summary>
    public event Action? OnAgentDataChanged;

    /// <summary>
    /// Both lists are handed out by reference through the getters, so callers see the in-place
    /// Clear and Add of each reload.
    /// </summary>
    private List<MCPAgentItem> _mcpAgentList = new();
    private List<MCPServerItem> _mcpServerList = new();
    private readonly IClient _clientService;
    private readonly string _configPath;
    /// <summary>
    /// Exists only here and in its config file; LoadLocalSettings replaces the set rather than
    /// filling it.
    /// </summary>
    private HashSet<int> _enabledAgentIds = new();

    public MCPService(IClient clientService)
    {
        _clientService = clientService;
        _configPath = PathHelper.GetAgentAvailableConfigPath();
    }

    /// <summary>
    /// Loading the settings first lets the refresh mark each agent's IsAvailable from the saved
    /// ids.
    /// </summary>
    public async Task InitializeAsync()
    {
        LoadLocalSettings();
        await RefreshDataAsync();
    }

    protected virtual void OnServerDataChanged()
    {
        ServerDataChanged?.Invoke(this, EventArgs.Empty);
    }

    public async Task InitialMCPServers()
    {
        try
        {
            // Cleared before the call, so a failed load leaves the server list empty or partly
            // filled.
            _mcpServerList.Clear();

            // 呼叫 gRPC 取得 MCP Server 清單
            GetMCPServersResponse response = await _clientService.GetMCPServersAsync();
          
            foreach (var g in response.Servers)
            {
               
                _mcpServerList.Add(new MCPServerItem(g.Id, g.ServerName, g.Command, g.Args, g.Url, g.Env));
            }
        }
        catch (Exception ex)
        {
            ShowError($"Failed to load initial data: {ex.Message}");

        }
    }

    public async Task InitialMCPAgets()
    {
        try
        {
            // Agents are rebuilt from scratch, so IsAvailable and the server names are recomputed
            // on every reload.
            _mcpAgentList.Clear();

            GetMCPAgentsResponse response = await _clientService.GetMCPAgentsAsync();

            foreach (MCPAgent agent in response.Agents)
            {
                // Server ids missing from the cached list yield null and are dropped, so an agent
                // with ids 1 and 3, where only 1 is cached as Github, gets just Github.
                var serverNames = agent.ServerIds
                    .Select(id => _mcpServerList.FirstOrDefault(s => s.Id == id)?.ServerName) // 根據 ID 查 Name
                    .Where(name => !string.IsNullOrEmpty(name));

                // 使用逗號與空格合併名稱字串 (例如: "Github, Filesystem")
                string combinedMcpNames = string.Join(", ", serverNames);

                var item = new MCPAgentItem(
                    agent.Id,
                    agent.Name,
                    agent.Desc,
                    agent.Message,
                    agent.ServerIds,
                    combinedMcpNames 
                    );
                item.IsAvailable = _enabledAgentIds.Contains(agent.Id); // 套用本機勾選狀態
                _mcpAgentList.Add(item);
            }
        }
        catch (Exception ex)
        {
            ShowError($"Failed to load MCP Agents: {ex.Message}");
        }
    }

    /// <summary>
    /// Kept apart so that the loading methods load no WPF until a load fails.
    /// </summary>
    private static void ShowError(string message) =>
        MessageBox.Show(message, "Initialization Error", MessageBoxButton.OK, MessageBoxImage.Error);

    public List<MCPAgentItem> GetMCPAgentsList()
    {
        return _mcpAgentList;
    }

    public List<MCPServerItem> GetMCPServersList()
    {
        return _mcpServerList;
    }

    /// <summary>
    /// Stops every running agent except SuperBuilderPrimary. RpcException and
    /// InvalidOperationException are swallowed, per agent for the stops, so one failed stop does
    /// not keep the later agents running, and nothing is thrown.
    /// </summary>
    public async Task StopMCPAgents()
    {
        try
        {
            // 1. 檢查目前後端有哪些 Agent 正在運行
            var response = await _clientService.GetActiveMCPAgentsAsync();
            if (response.Names != null)
            {
                foreach (var name in response.Names)
                {
                    // 2. 排除 SuperBuilderPrimary，其餘一律停止
                    if (name != "SuperBuilderPrimary")
                    {
                        try { await _clientService.StopMCPAgentAsync(name); }
                        catch (Grpc.Core.RpcException) { }
                        catch (InvalidOperationException) { }
                    }
                }
            }
        }
        catch (Grpc.Core.RpcException) { /* 忽略 gRPC 錯誤，確保關閉流程不中斷 */ }
        catch (InvalidOperationException) { }
    }

    /// <summary>
    /// The appended item is discarded at once, because InitialMCPServers clears and refills the
    /// list from the backend. That reload runs even when the backend rejected the add, but the
    /// change event fires only on success. Agents are not reloaded here.
    /// </summary>
    public async Task<AddMCPServerResponse> AddMCPServerAsync(MCPServerItem item)
    {
        try
        {
            var response = await _clientService.AddMCPServerAsync(item);
            _mcpServerList.Add(item);
            await InitialMCPServers();
            if (response.Success)
            {
               OnServerDataChanged();
            }
            return response;
        }
        catch (Exception)
        {
            throw;
        }
    }

    public async Task<EditMCPServerResponse> EditMCPServerAsync(MCPServerItem item)
    {
        try
        {
            // The cached copy is updated only when the backend accepted the edit, and no change
            // event is raised; the agents are reloaded so their server names follow.
            var response = await _clientService.EditMCPServerAsync(item);

            // 1. 尋找快取中的項目
            var cachedItem = _mcpServerList.FirstOrDefault(x => x.Id == item.Id);

            // If the id is not in the cache, nothing is updated locally, even when the backend
            // accepted the edit.
            if (cachedItem != null && response.Success)
            {
                // 2. 直接修改屬性
                cachedItem.ServerName = item.ServerName;
                cachedItem.Command = item.Command;
                cachedItem.Args = item.Args;
                cachedItem.Url = item.Url;
                cachedItem.Env = item.Env;
                // Rebuilds every agent's server names so that a renamed server appears under its
                // new name.
                await InitialMCPAgets();
            }
            return response;
        }
        catch (Exception)
        {
            throw;
        }
        
    }

    public async Task<RemoveMCPServerResponse> RemoveMCPServerAsync(string name)
    {
        try
        {

            // Removal is requested by server name, not by id.
            var response = await _clientService.RemoveMCPServerAsync(name);

            if (response.Success)
            {
                // The full refresh reloads servers and then agents, dropping the removed server
                // from the agents' name lists, and raises ServerDataChanged.
                await RefreshDataAsync();
            }
            return response;
        }
        catch (Grpc.Core.RpcException)
        {
            throw;
        }
        catch (Exception)
        {
            throw;
        }
    }

    public async Task RefreshDataAsync()
    {
        // Servers come first because InitialMCPAgets resolves server names against the list loaded
        // here. Both loaders catch their own errors, so the event is raised even after a failed
        // load.
        await InitialMCPServers();
        await InitialMCPAgets();
        OnServerDataChanged();
    }

    //Add MCP Agents ==============================================================================
    public async Task<AddMCPAgentResponse> AddMCPAgentAsync(MCPAgentItem item)
    {
        try
        {
            var agent = new MCPAgent
            {
                Name = item.Name,
                Desc = item.Desc,
                Message = item.Message
            };
            agent.ServerIds.AddRange(item.ServerIds);
            var request = new AddMCPAgentRequest { Agent = agent };
            var response = await _clientService.AddMCPAgentAsync(request);

            // As with servers, the appended item is replaced by the reload that follows. Both
            // events fire whether or not response.Success is set.
            _mcpAgentList.Add(item);
            await InitialMCPAgets();
            OnServerDataChanged();
            OnAgentDataChanged?.Invoke();
            return response;
        }
        catch (Grpc.Core.RpcException)
        {

            throw;
        }
        catch (Exception)
        {

            throw;
        }
    }

    public async Task<EditMCPAgentResponse> EditMCPAgentAsync(MCPAgentItem item)
    {
        
        try
        {
            // The collection initializer adds item.ServerIds to the message's repeated field,
            // since a protobuf repeated field cannot be assigned directly.
            var agent = new MCPAgent
            {
                Id = item.Id,
                Name = item.Name,
                Desc = item.Desc,
                Message = item.SystemPrompt,
                ServerIds = { item.ServerIds }
            };

            var request = new EditMCPAgentRequest { Agent = agent };
            var response = await _clientService.EditMCPAgentAsync(request);

            // Only the local cache is patched, and only when the backend accepted the edit; no
            // event fires and nothing is reloaded from the backend.
            var cachedItem = _mcpAgentList.FirstOrDefault(x => x.Id == item.Id);
            if (cachedItem != null && response.Success)
            {
                cachedItem.Name = item.Name;
                cachedItem.Description = item.Description;
                cachedItem.SystemPrompt = item.SystemPrompt;
                cachedItem.ServerIds = item.ServerIds;
                cachedItem.MCPServers = item.MCPServers;
            }
            return response;
        }
        catch (Exception)
        {

            throw;
        }
    }

    public async Task<RemoveMCPAgentResponse> RemoveMCPAgentAsync(MCPAgentItem item)
    {
        try
        {
            // The backend removes the agent by name, while the cache entry and the enabled id are
            // matched by Id.
            var request = new RemoveMCPAgentRequest { AgentName = item.Name };
            var response = await _clientService.RemoveMCPAgentAsync(request);

            if (response.Success)
            {
                var cachedkItem = _mcpAgentList
                .FirstOrDefault(x => x.Id == item.Id);

                if (cachedkItem != null)
                {
                    _mcpAgentList.Remove(cachedkItem);
                }

                // 如果在本機記錄中有這個 AI 的紀錄，一併移除
                if (_enabledAgentIds.Contains(item.Id))
                {
                    _enabledAgentIds.Remove(item.Id);
                    // Saved only when the removed agent was enabled, so the file drops the deleted
                    // agent's id.
                    SaveLocalSettings();
                }
                // Only the agent event fires; removing an agent does not raise ServerDataChanged.
                OnAgentDataChanged?.Invoke();
            }
            return response;

        }
        catch (Exception)
        {
            throw;
        }
    }

    /// <summary>
    /// 更新 Agent 本機可用性並儲存到檔案
    /// </summary>
    public void UpdateAgentAvailability(int agentId, bool isAvailable)
    {
        // HashSet Add and Remove report whether the set changed, so enabling an already enabled
        // agent saves nothing and raises no event.
        bool changed = false;
        if (isAvailable)
            changed = _enabledAgentIds.Add(agentId);
        else
            changed = _enabledAgentIds.Remove(agentId);

        if (changed)
        {
            SaveLocalSettings();
            // 同步更新記憶體中的物件狀態
            var agent = _mcpAgentList.FirstOrDefault(a => a.Id == agentId);
            if (agent != null)
            {
                if (agent.IsAvailable != isAvailable)
                    agent.IsAvailable = isAvailable;
            }
            // 通知 UI 刷新 Toggle 狀態
            OnAgentDataChanged?.Invoke();
        }
    }

    /// <summary>
    /// 從 JSON 檔案讀取本機設定
    /// </summary>
    private void LoadLocalSettings()
    {
        // A missing file leaves the current set as it is, which is empty on first start; a file
        // holding JSON null gives an empty set.
        if (System.IO.File.Exists(_configPath))
        {
            try
            {
                string json = System.IO.File.ReadAllText(_configPath);
                _enabledAgentIds = JsonConvert.DeserializeObject<HashSet<int>>(json) ?? new HashSet<int>();
            }
            catch (Exception)
            {
                // 檔案損毀時初始化為空
                _enabledAgentIds = new HashSet<int>();
            }
        }
    }

    /// <summary>
    /// 將目前的 ID 集合存檔到本機
    /// </summary>
    private void SaveLocalSettings()
    {
        // Write errors are swallowed, so the in-memory set can hold changes that the file does
        // not.
        try
        {
            string json = JsonConvert.SerializeObject(_enabledAgentIds, Formatting.Indented);
            System.IO.File.WriteAllText(_configPath, json);
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// This method and the three below pass the backend reply through; the bare throw keeps the
    /// original stack, so errors reach the caller unchanged.
    /// </summary>
    public async Task<StartMCPAgentResponse> StartMCPAgentAsync(string agentName)
    {
        try
        {
            return await _clientService.StartMCPAgentAsync(agentName);
        }
        catch (Exception)
        {
            throw;
        }
    }

    public async Task<StopMCPAgentResponse> StopMCPAgentAsync(string agentName)
    {
        try
        {
            return await _clientService.StopMCPAgentAsync(agentName);
        }
        catch (Exception)
        {
            throw;
        }
    }

    public async Task<GetActiveMCPAgentsResponse> GetActiveMCPAgentsAsync()
    {
        try
        {
            return await _clientService.GetActiveMCPAgentsAsync();
        }
        catch (Exception)
        {
            throw;
        }
    }

    public async Task<GetActiveMCPServersResponse> GetActiveMCPServersAsync()
    {
        try
        {
            return await _clientService.GetActiveMCPServersAsync();
        }
        catch (Exception)
        {
            throw;
        }
    }
}
