/*
 * Imports exported agents from JSON through the MCP service. For each agent, it first resolves
 * every related server by case-insensitive name, editing a match or creating a new one, and
 * collects their IDs. It then adds the agent or edits a same-named one with those IDs. The service
 * is initialized before, after each server creation and at the end, so the cached server and agent
 * lists used for name matching stay current. It returns how many agent adds or edits succeeded.
 */
using AISuperBuild.DTOs;
using AISuperBuild.Models;
using AISuperBuild.Services.MCP;
using Google.Protobuf.Collections;
using Newtonsoft.Json;

namespace AISuperBuild.Helpers
{
    public static class McpImportHelper
    {
        public static async Task<int> ImportMcpAgentsAsync(IMCPService mcpService, string jsonContent, IProgress<(int current, int total, string status)>? progress = null, CancellationToken token = default)
        {
            // Malformed JSON throws from here before the service is touched. A null or empty list
            // returns 0 without initializing the service.
            var importedAgents = JsonConvert.DeserializeObject<List<ExportedAgentDto>>(jsonContent);
            if (importedAgents == null || !importedAgents.Any()) return 0;

            int successCount = 0;
            int totalAgents = importedAgents.Count;
            int currentIdx = 0;

            // Loads the service's server and agent lists before any name matching, so the lookups
            // below see the stored state.
            await mcpService.InitializeAsync();
            var currentServers = mcpService.GetMCPServersList();
            var currentAgents = mcpService.GetMCPAgentsList();

            foreach (var agentDto in importedAgents)
            {
                // Cancellation is checked only between agents. A started agent finishes, and a
                // break still reaches the final reload and returns the count so far.
                if (token.IsCancellationRequested) break;
                currentIdx++;
                // The index is 1-based: the third of five agents reports (3, 5, name) before its
                // servers are processed.
                progress?.Report((currentIdx, totalAgents, agentDto.Name));

                // Collects server IDs in the order of the agent's RelatedServers and becomes the
                // agent's server list.
                RepeatedField<int> newServerIds = new();

                // 1. Ensure Dependency Servers exist
                foreach (var serverDto in agentDto.RelatedServers)
                {
                    // Check if server already exists
                    var existingServer = currentServers.FirstOrDefault(s => string.Equals(s.Name, serverDto.Name, StringComparison.OrdinalIgnoreCase));

                    // Matching ignores case, so an exported "Files" server reuses a stored "files"
                    // server instead of creating a second one.
                    if (existingServer != null)
                    {
                        // Update command/env/args/url on a copy; the service updates its cached
                        // server only when the backend accepts the edit.
                        var editedServer = new MCPServerItem(existingServer.Id, existingServer.ServerName, serverDto.Command, serverDto.Args, serverDto.Url, existingServer.Env);
                        // Exports leave Env empty, so an empty one keeps the stored variables.
                        if (!string.IsNullOrEmpty(serverDto.Env)) editedServer.Env = serverDto.Env;
                        
                        try 
                        {
                            var editResult = await mcpService.EditMCPServerAsync(editedServer);
                            // The ID is kept when Success is false, and the catch below adds it
                            // too. A matched server is therefore linked to the agent whatever the
                            // edit outcome, possibly with its old settings.
                            newServerIds.Add(existingServer.Id);
                            if (!editResult.Success)
                            {
                                LogHelper.LogDebug($"[McpImportHelper] Failed to edit server {existingServer.Name}: {editResult.Message}");
                            }
                            else
                            {
                                LogHelper.LogDebug($"[McpImportHelper] Edited existing dependency server: {existingServer.Name}");
                            }
                        }
                        catch(Exception ex) 
                        {
                            newServerIds.Add(existingServer.Id);
                            LogHelper.LogDebug($"[McpImportHelper] Error editing server {existingServer.Name}: {ex.Message}");
                        }
                    }
                    else
                    {
                        // Create new server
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
                            var addResult = await mcpService.AddMCPServerAsync(newServerItem);
                            if (addResult.Success)
                            {
                                // The add result is not used for the new ID, so the service is
                                // reloaded and the server is found again by name. This lookup is
                                // case-sensitive, unlike the match above. The reassigned list also
                                // lets later agents match this server. If the add fails, throws or
                                // the lookup misses, no ID is added and the agent is saved without
                                // that dependency.
                                await mcpService.InitializeAsync();
                                currentServers = mcpService.GetMCPServersList();
                                var added = currentServers.FirstOrDefault(s => s.Name == newServerItem.Name);
                                if (added != null)
                                {
                                    newServerIds.Add(added.Id);
                                    LogHelper.LogDebug($"[McpImportHelper] Created new dependency server: {added.Name}");
                                }
                            }
                            else
                            {
                                LogHelper.LogDebug($"[McpImportHelper] Failed to create server {serverDto.Name}: {addResult.Message}");
                            }
                        }
                        catch(Exception ex)
                        {
                            LogHelper.LogDebug($"[McpImportHelper] Error creating server {serverDto.Name}: {ex.Message}");
                        }
                    }
                }

                // 2. Add or Edit Agent
                try
                {
                    // Each collected ID is resolved to its name in the current server list.
                    // Unresolved IDs drop out, so IDs 3 and 7 named "fs" and "web" give "fs, web".
                    var serverNamesStr = string.Join(", ", newServerIds.Select(id => currentServers.FirstOrDefault(s => s.Id == id)?.Name).Where(n => !string.IsNullOrEmpty(n)));

                    // currentAgents is the service's own list, which an add reloads in place, so a
                    // later entry with the same name (in any case) takes the edit path.
                    var existingAgent = currentAgents.FirstOrDefault(a => string.Equals(a.Name, agentDto.Name, StringComparison.OrdinalIgnoreCase));
                    
                    // The edit keeps the stored agent's ID and replaces its name, description,
                    // prompt and server list with the imported values.
                    if (existingAgent != null)
                    {
                        // EDIT existing agent
                        var agentToEdit = new MCPAgentItem(existingAgent.Id, agentDto.Name, agentDto.Description, agentDto.SystemPrompt, newServerIds, serverNamesStr);
                        var editResult = await mcpService.EditMCPAgentAsync(agentToEdit);
                        if (editResult.Success)
                        {
                            successCount++; // count edits as well
                        }
                        LogHelper.LogDebug($"[McpImportHelper] Agent '{agentDto.Name}' EDIT result: {editResult.Success}");
                    }
                    else
                    {
                        // ADD new agent
                        var newAgent = new MCPAgentItem(0, agentDto.Name, agentDto.Description, agentDto.SystemPrompt, newServerIds, serverNamesStr);
                        // A failed result leaves successCount unchanged. With five agents and one
                        // rejected add, the method returns 4.
                        var addResult = await mcpService.AddMCPAgentAsync(newAgent);
                        if (addResult.Success)
                        {
                            successCount++;
                        }
                        LogHelper.LogDebug($"[McpImportHelper] Agent '{agentDto.Name}' ADD result: {addResult.Success}");
                    }
                }
                catch(Exception ex)
                {
                    // Per-agent exceptions are logged and swallowed, so one bad entry does not
                    // stop the remaining agents.
                    LogHelper.LogDebug($"[McpImportHelper] Error processing agent {agentDto.Name}: {ex.Message}");
                }
            }

            // Reloads the service after all changes, including after a cancellation break, so its
            // cached lists reflect the import.
            await mcpService.InitializeAsync();
            return successCount;
        }
    }
}
