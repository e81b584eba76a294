using AISuperBuild.Helpers;
using AISuperBuild.Models;
using AISuperBuild.Services.Configuration;
using AISuperBuild.Services.Dialog;
using AISuperBuild.Services.MCP;
using AISuperBuild.ViewModels.Configuration;
using AISuperBuild.ViewModels.Dialogs;
using Google.Protobuf.Collections;
using Xunit;

namespace AISuperBuild.Tests;

/// <summary>
/// MCP servers, agents and the marketplace through MCPService, McpImportHelper, McpDataService
/// and the middleware and web API stand-ins. The local enabled-agents file goes to a temp %APPDATA%.
/// </summary>
[Collection("AppData")]
public class McpTests : AppDataTest
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own middleware process and
    /// an empty server list.
    /// </summary>
    private readonly MiddlewareStub _middleware;
    private readonly MCPService _mcp;

    public McpTests()
    {
        _middleware = new MiddlewareStub();
        _mcp = new MCPService(_middleware.Client);
    }

    /// <summary>
    /// The middleware is stopped first, then the base class cleans up its temp folder.
    /// </summary>
    public override void Dispose()
    {
        _middleware.Dispose();
        base.Dispose();
    }

    /// <summary>
    /// Single throws unless exactly one server has the name, so these helpers also assert that
    /// names are unique.
    /// </summary>
    private MCPServerItem Server(string name) => _mcp.GetMCPServersList().Single(s => s.Name == name);
    private MCPAgentItem Agent(string name) => _mcp.GetMCPAgentsList().Single(a => a.Name == name);

    [Fact]
    public async Task ServersAndAgentsAreAddedEditedAndRemoved()
    {
        await _mcp.InitializeAsync();
        Assert.Empty(_mcp.GetMCPServersList());
        // The arguments are id, name, command, args, url and env. Id 0 is passed for a new item,
        // and the test reads the real id back from the list afterwards.
        Assert.True((await _mcp.AddMCPServerAsync(new MCPServerItem(0, "fs", "npx", "-y fs-mcp", "", ""))).Success);
        Assert.True((await _mcp.AddMCPServerAsync(new MCPServerItem(0, "web", "", "", "http://localhost:9/mcp", ""))).Success);
        // A second server named "fs" is refused, even though its command differs.
        Assert.False((await _mcp.AddMCPServerAsync(new MCPServerItem(0, "fs", "uvx", "", "", ""))).Success);
        var fs = Server("fs");
        // A server given only a URL and no command is reported with type "URL".
        Assert.Equal("URL", Server("web").Type);

        fs.Args = "-y fs-mcp /data";
        Assert.True((await _mcp.EditMCPServerAsync(fs)).Success);

        var ids = new RepeatedField<int> { fs.Id, Server("web").Id };
        Assert.True((await _mcp.AddMCPAgentAsync(new MCPAgentItem(0, "helper", "d", "p", ids, ""))).Success);
        // MCPServers shows the server names in the order of the ids, joined by a comma and a
        // space.
        Assert.Equal("fs, web", Agent("helper").MCPServers);
        // Editing keeps the agent's id and narrows its servers to fs alone.
        var edited = new MCPAgentItem(Agent("helper").Id, "helper", "files only", "p2", new RepeatedField<int> { fs.Id }, "fs");
        Assert.True((await _mcp.EditMCPAgentAsync(edited)).Success);
        // Availability is not part of the edit call. It is set separately, and the read-back below
        // expects it to have been stored.
        _mcp.UpdateAgentAvailability(edited.Id, true);

        // A fresh service reads it all back from the middleware and the local file.
        var reread = new MCPService(_middleware.Client);
        // A new service shares no memory with _mcp, so every value it returns must come from the
        // middleware or the local file.
        await reread.InitializeAsync();
        Assert.Equal("-y fs-mcp /data", reread.GetMCPServersList().Single(s => s.Name == "fs").Args);
        var agent = reread.GetMCPAgentsList().Single();
        // A tuple compares all four fields in one assertion.
        Assert.Equal(("files only", "p2", "fs", true), (agent.Description, agent.SystemPrompt, agent.MCPServers, agent.IsAvailable));
        Assert.Equal(new[] { fs.Id }, agent.ServerIds);

        // Started agents and their servers are reported active; the exit path stops them.
        await _mcp.StartMCPAgentAsync("helper");
        // Only fs is reported active, because the edit removed web from the agent.
        Assert.Equal(new[] { "fs" }, (await _mcp.GetActiveMCPServersAsync()).Names);
        await _mcp.StopMCPAgents();
        Assert.Empty((await _mcp.GetActiveMCPAgentsAsync()).Names);

        // Removing web does not touch the agent, which by now refers only to fs.
        Assert.True((await _mcp.RemoveMCPServerAsync("web")).Success);
        Assert.Equal(new[] { "fs" }, _mcp.GetMCPServersList().Select(s => s.Name));
        Assert.True((await _mcp.RemoveMCPAgentAsync(Agent("helper"))).Success);
        Assert.Empty(_mcp.GetMCPAgentsList());
        // Once the last agent is gone, the availability file holds an empty JSON array.
        Assert.Equal("[]", File.ReadAllText(PathHelper.GetAgentAvailableConfigPath()).Trim());
    }

    [Fact]
    public async Task AUrlServerNeedsNoCommand()
    {
        await _mcp.InitializeAsync();
        // A null command is accepted when a URL is given, both when the server is added and when
        // it is edited.
        Assert.True((await _mcp.AddMCPServerAsync(new MCPServerItem(0, "web", null!, "", "http://localhost:9/mcp", ""))).Success);
        Assert.True((await _mcp.EditMCPServerAsync(new MCPServerItem(Server("web").Id, "web", null!, "", "http://localhost:9/v2", ""))).Success);
    }

    [Fact]
    public async Task AServerRenameShowsInItsAgents()
    {
        await _mcp.InitializeAsync();
        await _mcp.AddMCPServerAsync(new MCPServerItem(0, "fs", "npx", "", "", ""));
        var id = Server("fs").Id;
        await _mcp.AddMCPAgentAsync(new MCPAgentItem(0, "helper", "d", "p", new RepeatedField<int> { id }, ""));

        // Editing with the same id and a new name counts as a rename, not as adding a new server.
        Assert.True((await _mcp.EditMCPServerAsync(new MCPServerItem(id, "files", "npx", "", "", ""))).Success);

        // The agent is not edited, yet its shown server names follow the rename.
        Assert.Equal("files", Agent("helper").MCPServers);
    }

    [Fact]
    public async Task ALeftAgentsPageNoLongerActsOnTheAgents()
    {
        await _mcp.InitializeAsync();
        await _mcp.AddMCPAgentAsync(new MCPAgentItem(0, "helper", "d", "p", new RepeatedField<int>(), ""));
        _mcp.UpdateAgentAvailability(Agent("helper").Id, true);
        // Navigate is set to a no-op, and the dialog service never closes a dialog, so the page
        // cannot leave or block on a reply.
        var page = new AgentManagementViewModel(null!, new PendingDialogs(), _mcp) { Navigate = (_, _) => { } };
        while (page.DisplayMCPAgentList.Count == 0) await Task.Delay(50);
        // Disposing the page stands for leaving it. From then on a change to the agent must not
        // reach this page.
        page.Dispose();

        // Each visit makes a new page; only the shown one may store (and stop) a toggled agent.
        Agent("helper").IsAvailable = false;

        // The read-back still shows the agent as available, so the disposed page did not store the
        // toggle.
        var reread = new MCPService(_middleware.Client);
        await reread.InitializeAsync();
        Assert.True(reread.GetMCPAgentsList().Single().IsAvailable);
    }

    [Fact]
    public async Task AgentsImportAddsMissingServersFirst()
    {
        await _mcp.InitializeAsync();
        await _mcp.AddMCPServerAsync(new MCPServerItem(0, "fs", "npx", "old", "", "TOKEN=1"));
        // "FS" differs in case from the existing "fs". The assertions below expect it to update
        // that server rather than add a new one. The "broken" URL server has an empty URL.
        var json = """
            [{ "Name": "researcher", "Description": "d", "SystemPrompt": "p", "RelatedServers": [
                { "Name": "FS", "Type": "Command", "Command": "npx", "Args": "new", "Url": "", "Env": "" },
                { "Name": "time", "Type": "Command", "Command": "uvx", "Args": "mcp-server-time", "Url": "", "Env": "" } ] },
             { "Name": "bad", "Description": "d", "SystemPrompt": "p", "RelatedServers": [
                { "Name": "broken", "Type": "URL", "Command": "", "Args": "", "Url": "", "Env": "" } ] }]
            """;
        // The result is 2 because both agents are imported, including "bad", whose only server is
        // refused.
        Assert.Equal(2, await McpImportHelper.ImportMcpAgentsAsync(_mcp, json));

        // The existing server takes the file's settings but keeps its environment (exports leave it empty).
        Assert.Equal(("new", "TOKEN=1"), (Server("fs").Args, Server("fs").Env));
        // The agent's ids keep the order of its RelatedServers entries, with the existing server
        // first.
        Assert.Equal(new[] { Server("fs").Id, Server("time").Id }, Agent("researcher").ServerIds);
        Assert.Equal("fs, time", Agent("researcher").MCPServers);
        // A server the middleware refuses is left out; the agent comes without it.
        Assert.DoesNotContain(_mcp.GetMCPServersList(), s => s.Name == "broken");
        Assert.Empty(Agent("bad").ServerIds);
    }

    [Fact]
    public async Task MarketplaceListsHostedServersAndInstallAddsKeyIdServer()
    {
        using var hub = new ModelHubStub();
        try
        {
            // BaseUrl is static and shared by every user of McpDataService, so the finally block
            // sets it back.
            McpDataService.BaseUrl = hub.Url;
            var items = await McpDataService.Instance.GetMarketplaceItemsAsync(forceRefresh: true);
            // Hosted servers only, most viewed first; English locale names; tags = categories + tags.
            Assert.Equal(new[] { "Fetch", "Weather", "Time", "Arxiv Papers", "SQLite Explorer" }, items.Select(i => i.Name));
            // items[1] is Weather according to the order asserted above.
            var weather = items[1];
            Assert.Equal(("weather-cn", "sky-data", "Weather forecasts by city."), (weather.Id, weather.Author, weather.Description));
            Assert.Equal(new[] { "search", "weather" }, weather.Tags);
            Assert.EndsWith("default_mcp_logo.png", weather.IconUrl);

            // Install as the marketplace page does it: the server's config by id, added as "<key>_<id>".
            // (The page's reminder dialog stays open, so the page touches no WPF here.)
            await _mcp.InitializeAsync();
            var page = new MCPMarketplaceViewModel(_mcp, new SettingsService(new ConfigService(_middleware.Client)), new PendingDialogs()) { Navigate = (_, _) => { } };
            // FetchModelscopeMcpByIdAsync returns true once the server config found by the id has
            // been added through MCPService.
            Assert.True(await page.FetchModelscopeMcpByIdAsync("@demo-tools/time"));
            var added = Server("time_@demo-tools/time");
            Assert.Equal(("uvx", "mcp-server-time --local-timezone=UTC"), (added.Command, added.Args));
            Assert.Equal("time_@demo-tools/time", await page.GetModelScopeMcpNameById("@demo-tools/time"));
            Assert.False(await page.FetchModelscopeMcpByIdAsync("no-such-id"));
        }
        finally
        {
            // This puts back the public address that the other tests rely on.
            McpDataService.BaseUrl = "https://www.modelscope.cn";
        }
    }

    /// <summary>A dialog service whose dialogs never close.</summary>
    private sealed class PendingDialogs : IDialogService
    {
        /// <summary>
        /// The TaskCompletionSource is never completed, so any caller that awaits a dialog waits
        /// forever and the code after the dialog never runs.
        /// </summary>
        public Task<TResult> ShowDialogAsync<TViewModel, TResult>(Action<TViewModel>? configure = null)
            where TViewModel : DialogViewModelBase<TResult> => new TaskCompletionSource<TResult>().Task;
    }
}
