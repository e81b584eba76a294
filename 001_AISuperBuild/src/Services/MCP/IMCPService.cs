/*
 * Declares MCP server and agent management: synchronous getters return lists, while add, edit,
 * remove, start, stop and active-state queries are async and return typed response objects. Keys
 * differ by call: servers are removed by name, agents by item, agents start and stop by name, and
 * UpdateAgentAvailability takes the numeric agent id. Two change events, one EventHandler and one
 * Action, signal data updates.
 */
using AISuperBuild.Models;
using SuperBuilderWinService;

namespace AISuperBuild.Services.MCP;

/// <summary>
/// The MCP servers and agents of the middleware, cached in memory, plus the local enabled-agents set.
/// </summary>
public interface IMCPService
{
    event EventHandler? ServerDataChanged;
    event Action? OnAgentDataChanged;
    Task InitializeAsync();
    Task RefreshDataAsync();
    List<MCPAgentItem> GetMCPAgentsList();
    List<MCPServerItem> GetMCPServersList();
    Task StopMCPAgents();
    Task<AddMCPServerResponse> AddMCPServerAsync(MCPServerItem item);
    Task<EditMCPServerResponse> EditMCPServerAsync(MCPServerItem item);
    Task<RemoveMCPServerResponse> RemoveMCPServerAsync(string name);
    Task<AddMCPAgentResponse> AddMCPAgentAsync(MCPAgentItem item);
    Task<EditMCPAgentResponse> EditMCPAgentAsync(MCPAgentItem item);
    Task<RemoveMCPAgentResponse> RemoveMCPAgentAsync(MCPAgentItem item);
    void UpdateAgentAvailability(int agentId, bool isAvailable);
    Task<StartMCPAgentResponse> StartMCPAgentAsync(string agentName);
    Task<StopMCPAgentResponse> StopMCPAgentAsync(string agentName);
    Task<GetActiveMCPAgentsResponse> GetActiveMCPAgentsAsync();
    Task<GetActiveMCPServersResponse> GetActiveMCPServersAsync();
}
