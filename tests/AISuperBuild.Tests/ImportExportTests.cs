/*
 * Side pairs a MiddlewareStub with its own temp home and the app's model, RAG, MCP, import and
 * export services wired to that stub's client. ExportAll fills a Side with one item of each kind
 * and exports them into a package; another Side, or the same one, then analyzes and imports it.
 * Each Side sets XDG_CONFIG_HOME when it is constructed, so PathHelper paths point to the Side
 * created last; Dispose puts the original value back. The tests cover encryption, the category
 * counts, rollback after a failed import or model upload, setup-mode staging applied later, and a
 * cancelled export.
 */
using AISuperBuild.Helpers;
using AISuperBuild.Models;
using AISuperBuild.Models.Results;
using AISuperBuild.Services;
using AISuperBuild.Services.Configuration;
using AISuperBuild.Services.MCP;
using AISuperBuild.Services.Model;
using AISuperBuild.Services.ModelService;
using AISuperBuild.Services.RAG;
using AISuperBuild.Services.Dialog;
using AISuperBuild.ViewModels.Dialogs;
using Google.Protobuf.Collections;
using Newtonsoft.Json.Linq;
using Xunit;

namespace AISuperBuild.Tests;

/// <summary>
/// Configuration packages: exported from one middleware stand-in and %APPDATA%, imported into another.
/// </summary>
[Collection("AppData")]
public class ImportExportTests : IDisposable
{
    /// <summary>
    /// Captured when xUnit creates the test instance, before any Side changes the variable.
    /// </summary>
    private readonly string? _oldHome = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
    /// <summary>
    /// A Progress with no handler: its reports go nowhere.
    /// </summary>
    private static readonly IProgress<(string, int)> NoProgress = new Progress<(string, int)>();

    public void Dispose() => Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _oldHome);

    /// <summary>The app's import/export services on one middleware stand-in, with their own %APPDATA%.</summary>
    private sealed class Side : IDisposable
    {
        public readonly string Home = Directory.CreateTempSubdirectory("aisb-ie").FullName;
        public readonly MiddlewareStub Mw;
        public readonly ConfigService Config;
        public readonly ModelService Models;
        public readonly RAGStateService Rag;
        public readonly MCPService Mcp;
        public readonly ImportExecutionService Import;
        public readonly ExportExecutionService Export;

        /// <summary>
        /// Use() runs first, so the stub and the services created after it work under this Side's
        /// home folder.
        /// </summary>
        public Side(params string[] sourceModels)
        {
            Use();
            Mw = new MiddlewareStub(sourceModels);
            var c = Mw.Client;
            Config = new ConfigService(c);
            Models = new ModelService(Config, c, new HuggingFaceTagService());
            var upload = new RAGUploadService(c);
            Rag = new RAGStateService(c, upload);
            Mcp = new MCPService(c);
            var pipeline = new ModelPipelineService(new ModelDownloadService(c, Config), new ModelConversionService(c), new ModelUploadService(c), Config);
            Import = new ImportExecutionService(Models, pipeline, Rag, upload, Mcp, c);
            Export = new ExportExecutionService(Config, Models, Rag, Mcp);
        }

        public void Use() => Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Home);

        /// <summary>
        /// Evaluated at each call, so it points into the app folder of whichever Side is current at
        /// that moment.
        /// </summary>
        public string KbCopy => Path.Combine(PathHelper.GetAppFolderPath(), "knowledgebase", "doc.txt");

        /// <summary>
        /// True once the middleware's file list contains this exact full path.
        /// </summary>
        public async Task<bool> Indexed(string path) => (await Mw.Client.GetFileListAsync()).Any(f => f.FullPath == path);

        public void Dispose()
        {
            // The stub is disposed before its home folder is deleted.
            Mw.Dispose();
            Directory.Delete(Home, true);
        }
    }

    /// <summary>
    /// One of each: an installed model, two assistants, an indexed file, an agent with its server;
    /// then the package of all of them.
    /// </summary>
    private static async Task<string> ExportAll(Side s, string? password = null)
    {
        // A model folder named after the chat model the Side was created with, holding a single
        // file.
        Directory.CreateDirectory(Path.Combine(s.Mw.ModelHub, "chat-a"));
        File.WriteAllText(Path.Combine(s.Mw.ModelHub, "chat-a", "weights.bin"), "weights");
        // Two assistants: "Default", which selects chat-a, and an empty "Mine".
        File.WriteAllText(PathHelper.GetAssistantsConfigPath(), new JObject { ["Default"] = new JObject { ["LlmSelection"] = "chat-a" }, ["Mine"] = new JObject() }.ToString());
        string doc = Path.Combine(s.Home, "doc.txt");
        File.WriteAllText(doc, "knowledge");
        await s.Mw.Client.AddFilesAsync(new() { doc }, null);
        // Refreshes the RAG state, so the export includes the file just added.
        await s.Rag.InitializeAsync();
        await s.Mcp.AddMCPServerAsync(new MCPServerItem { Name = "fs", Command = "npx", Args = "-y fs" });
        // Reloading after adding the server puts it into GetMCPServersList, whose Id the agent
        // then references.
        await s.Mcp.InitializeAsync();
        await s.Mcp.AddMCPAgentAsync(new MCPAgentItem(0, "helper", "reads files", "be brief", new RepeatedField<int> { s.Mcp.GetMCPServersList().Single().Id }, "fs"));
        await s.Mcp.InitializeAsync();
        // Loaded last, so the config carries the current models when the export reads it.
        await s.Config.LoadConfigAsync();

        string zip = Path.Combine(s.Home, "backup.zip");
        await s.Export.ExecuteExportAsync(new ExportOptionsResult { IncludeAssistants = true, IncludeModels = true, IncludeKnowledgeBase = true, IncludeMCPAgent = true, EncryptionPassword = password }, zip, NoProgress, default);
        return zip;
    }

    /// <summary>
    /// All four categories are imported; setup decides whether the knowledge base and MCP agents
    /// are staged for later.
    /// </summary>
    private static ImportOptions All(bool setup = false) => new() { ImportAssistants = true, ImportModels = true, ImportKnowledgeBase = true, ImportMCPAgents = true, IsSetupMode = setup };

    /// <summary>
    /// Polls every 100 ms for up to 20 seconds, because the imported file is indexed only after the
    /// import returns.
    /// </summary>
    private static async Task Until(Func<Task<bool>> condition)
    {
        for (var deadline = DateTime.Now.AddSeconds(20); !await condition(); await Task.Delay(100))
            Assert.True(DateTime.Now < deadline, "timed out");
    }

    [Theory]
    [InlineData(null)]
    [InlineData("Backup#Pass2024")]
    public async Task AnExportedPackageImportsEveryCategory(string? password)
    {
        using var src = new Side("chat-a");
        string zip = await ExportAll(src, password);
        // Created after the export, so from here on PathHelper points into the destination's
        // folder.
        using var dst = new Side();
        await dst.Config.LoadConfigAsync();

        Assert.Equal(password != null, dst.Import.IsZipEncrypted(zip));
        // With a password, analysis under the wrong password throws; the exception type is not
        // checked.
        if (password != null) await Assert.ThrowsAnyAsync<Exception>(() => dst.Import.AnalyzeZipAsync(zip, "Wrong#Pass2024"));
        var analysis = await dst.Import.AnalyzeZipAsync(zip, password);
        Assert.True(analysis.HasAppInfo);
        // The counts are 2 assistants, 1 model, 1 knowledge-base file and 1 MCP agent.
        Assert.Equal((2, 1, 1, 1), (analysis.AssistantsCount, analysis.ModelsCount, analysis.KnowledgeBaseCount, analysis.MCPAgentsCount));

        var summary = await dst.Import.ExecuteImportAsync(analysis.TempPath, All(), NoProgress, default);
        Assert.False(summary.HasAnyFailure);
        Assert.Equal(new[] { "Default", "Mine" }, JObject.Parse(File.ReadAllText(PathHelper.GetAssistantsConfigPath())).Properties().Select(p => p.Name));
        Assert.Equal("weights", File.ReadAllText(Path.Combine(dst.Mw.ModelHub, "chat-a", "weights.bin")));
        // Reloads the MCP state from the middleware, so the imported server and agent appear in
        // the lists.
        await dst.Mcp.InitializeAsync();
        var server = Assert.Single(dst.Mcp.GetMCPServersList());
        var agent = Assert.Single(dst.Mcp.GetMCPAgentsList());
        // The agent points to the Id the server received on the destination.
        Assert.Equal(("helper", "npx", server.Id), (agent.Name, server.Command, agent.ServerIds.Single()));
        await Until(() => dst.Indexed(dst.KbCopy));
    }

    /// <summary>
    /// Runs the callback synchronously inside Report. Progress&lt;T&gt; would post the callback to
    /// a synchronization context or the thread pool instead. This lets the tests cancel, or delete
    /// a folder, at exactly the reported step.
    /// </summary>
    private sealed class SyncProgress(Action<(string, int)> report) : IProgress<(string, int)>
    {
        public void Report((string, int) value) => report(value);
    }

    [Fact]
    public async Task ACancelledExportLeavesNoFile()
    {
        using var side = new Side();
        File.WriteAllText(PathHelper.GetAssistantsConfigPath(), "{}");
        string zip = Path.Combine(side.Home, "backup.zip");
        using var cts = new CancellationTokenSource();
        // Cancels the token as soon as the "Creating package" step is reported.
        var progress = new SyncProgress(r => { if (r.Item1.StartsWith("Creating package")) cts.Cancel(); });

        // ThrowsAnyAsync also accepts types derived from OperationCanceledException, such as
        // TaskCanceledException.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => side.Export.ExecuteExportAsync(new ExportOptionsResult { IncludeAssistants = true }, zip, progress, cts.Token));
        Assert.False(File.Exists(zip));
        // Looks in the system temp folder, which XDG_CONFIG_HOME does not affect, for any folder
        // left behind with the export prefix.
        Assert.Empty(Directory.GetFileSystemEntries(Path.GetTempPath(), "AISuperBuild_Export_*"));
    }

    [Fact]
    public async Task AFailedImportRollsBack()
    {
        // One Side exports and then imports into itself, so the chat-a model already exists before
        // the import starts.
        using var side = new Side("chat-a");
        var analysis = await side.Import.AnalyzeZipAsync(await ExportAll(side));
        // Corrupts the staged MCP agent file, so the import fails at that step after the earlier
        // categories have run.
        File.WriteAllText(Path.Combine(analysis.TempPath, "configure", "mcp_agent.json"), "{ broken");
        // Replaced after the export; the import's rollback must bring exactly this content back.
        File.WriteAllText(PathHelper.GetAssistantsConfigPath(), "{\"Other\":{}}");
        // A file of an earlier import that the package's file of the same name overwrites.
        File.WriteAllText(Path.Combine(analysis.TempPath, "knowledgebase", "notes.txt"), "imported");
        string earlier = Path.Combine(Directory.CreateDirectory(Path.GetDirectoryName(side.KbCopy)!).FullName, "notes.txt");
        File.WriteAllText(earlier, "earlier");
        // The model object from before the import, compared by reference after the rollback.
        var model = side.Models.GetAllModels().Single(m => m.ModelInfo.FullName == "chat-a");

        // ThrowsAsync requires the exact type, so the failure surfaces as a plain Exception.
        await Assert.ThrowsAsync<Exception>(() => side.Import.ExecuteImportAsync(analysis.TempPath, All(), NoProgress, default));

        Assert.Equal("{\"Other\":{}}", File.ReadAllText(PathHelper.GetAssistantsConfigPath()));
        // The model was installed before the import: it stays, as it was.
        Assert.Same(model, side.Models.GetAllModels().Single(m => m.ModelInfo.FullName == "chat-a"));
        Assert.Equal(ModelStatus.Available, model.Status);
        // The upload staging folder has to be empty after the rollback.
        Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(PathHelper.GetAppFolderPath(), "model_staging", "UploadStaging")));
        Assert.False(File.Exists(side.KbCopy));
        // The file from the earlier import gets back its own content and not the package's.
        Assert.Equal("earlier", File.ReadAllText(earlier));
    }

    [Fact]
    public async Task AFailedModelUploadLeavesNoImportedAgent()
    {
        using var src = new Side("chat-a");
        string zip = await ExportAll(src);
        using var dst = new Side();
        await dst.Config.LoadConfigAsync();
        var analysis = await dst.Import.AnalyzeZipAsync(zip);
        // The staged model folder is gone when the commit starts, so its upload fails.
        var progress = new SyncProgress(r => { if (r.Item1.StartsWith("Finalizing")) Directory.Delete(Path.Combine(PathHelper.GetAppFolderPath(), "model_staging", "UploadStaging"), true); });

        // As in the rollback test, the exception type must be exactly Exception.
        await Assert.ThrowsAsync<Exception>(() => dst.Import.ExecuteImportAsync(analysis.TempPath, All(), progress, default));

        await dst.Mcp.InitializeAsync();
        Assert.Empty(dst.Mcp.GetMCPAgentsList());
        // The models failed to upload at the commit step, and neither MCP agents nor MCP servers
        // remain afterwards.
        Assert.Empty(dst.Mcp.GetMCPServersList());
    }

    [Fact]
    public async Task SetupModeStagingIsAppliedAfterwards()
    {
        using var src = new Side("chat-a");
        string zip = await ExportAll(src);
        using var dst = new Side();
        await dst.Config.LoadConfigAsync();
        var analysis = await dst.Import.AnalyzeZipAsync(zip);

        // In setup mode the MCP agents and the knowledge base come back pending and are not
        // applied yet.
        var summary = await dst.Import.ExecuteImportAsync(analysis.TempPath, All(setup: true), NoProgress, default);
        Assert.True(summary.MCPAgents.IsPending && summary.KnowledgeBase.IsPending);
        // The model, by contrast, is in the middleware's config at once: the first model of
        // ActiveAssistant is chat-a.
        Assert.Equal("chat-a", (string?)JObject.Parse(await dst.Mw.Client.GetConfigAsync())["ActiveAssistant"]!["models"]![0]!["full_name"]);
        string pending = Path.Combine(PathHelper.GetAppFolderPath(), "import_pending", "mcp_pending.json");
        Assert.True(File.Exists(pending));
        await dst.Mcp.InitializeAsync();
        // Until ApplyPendingAsync runs, there are no agents and the knowledge-base copy is not
        // indexed.
        Assert.Empty(dst.Mcp.GetMCPAgentsList());
        Assert.False(await dst.Indexed(dst.KbCopy));

        await dst.Import.ApplyPendingAsync();

        // Applying the pending items also deletes the pending file.
        Assert.False(File.Exists(pending));
        Assert.Equal("helper", Assert.Single(dst.Mcp.GetMCPAgentsList()).Name);
        await Until(() => dst.Indexed(dst.KbCopy));
    }

    /// <summary>Answers every dialog at once with its default result.</summary>
    private sealed class NoDialogs : IDialogService
    {
        /// <summary>
        /// default(TResult) is null for reference types and zero or false for value types.
        /// </summary>
        public Task<TResult> ShowDialogAsync<TViewModel, TResult>(Action<TViewModel>? configure = null)
            where TViewModel : DialogViewModelBase<TResult> => Task.FromResult(default(TResult)!);
    }

    [Fact]
    public async Task SetupModeImportsAPackageWithoutKnowledgeBaseFiles()
    {
        using var src = new Side("chat-a");
        // The same model setup as in ExportAll, but no file is indexed on the source.
        File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(src.Mw.ModelHub, "chat-a")).FullName, "weights.bin"), "weights");
        File.WriteAllText(PathHelper.GetAssistantsConfigPath(), "{\"Default\":{\"LlmSelection\":\"chat-a\"}}");
        await src.Config.LoadConfigAsync();
        string zip = Path.Combine(src.Home, "backup.zip");
        // The knowledge base is included although it is empty, which gives a package without
        // knowledge-base files.
        await src.Export.ExecuteExportAsync(new ExportOptionsResult { IncludeAssistants = true, IncludeModels = true, IncludeKnowledgeBase = true }, zip, NoProgress, default);
        using var dst = new Side();
        await dst.Config.LoadConfigAsync();
        var wizard = new ImportWizardViewModel(null!, dst.Import, new NoDialogs(), null!) { IsSetupMode = true };

        // The wizard's setup-mode check accepts the package; the import itself then succeeds.
        await wizard.AnalyzeZipAsync(zip);
        // The state Selection means the wizard accepted the package in setup mode and did not stop
        // with an error.
        Assert.Equal(ImportWizardState.Selection, wizard.CurrentState);
        // A separate analysis supplies the TempPath for importing through the service directly.
        var analysis = await dst.Import.AnalyzeZipAsync(zip);
        Assert.False((await dst.Import.ExecuteImportAsync(analysis.TempPath, All(setup: true), NoProgress, default)).HasAnyFailure);
    }

    [Fact]
    public async Task ImportingItsOwnExportReplacesTheModelTheHubHolds()
    {
        using var side = new Side("chat-a");
        var analysis = await side.Import.AnalyzeZipAsync(await ExportAll(side));
        // The hub file is changed after the export, so the import has to write the package's
        // content back.
        File.WriteAllText(Path.Combine(side.Mw.ModelHub, "chat-a", "weights.bin"), "changed");

        var summary = await side.Import.ExecuteImportAsync(analysis.TempPath, new ImportOptions { ImportModels = true }, NoProgress, default);
        Assert.False(summary.HasAnyFailure);
        // An existing model with the same name counts as updated, not added: 0 added and 1
        // updated.
        Assert.Equal((0, 1), (summary.Models.Added, summary.Models.Updated));
        Assert.Equal("weights", File.ReadAllText(Path.Combine(side.Mw.ModelHub, "chat-a", "weights.bin")));
    }
}
