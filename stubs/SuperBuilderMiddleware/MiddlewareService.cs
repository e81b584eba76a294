// Stand-in for the local LLM/RAG middleware: the gRPC service SuperBuilder.SuperBuilder. Every answer is
// computed from the requests received and the files on disk; RPCs the app never calls stay UNIMPLEMENTED.
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Grpc.Core;
using SuperBuilderWinService;

namespace SuperBuilderMiddleware;

public class MiddlewareService(MiddlewareState s, ILogger<MiddlewareService> log) : SuperBuilder.SuperBuilderBase
{
    static readonly string[] TextTypes = { ".txt", ".md", ".csv", ".json", ".xml", ".html", ".log" };

    static RpcException Fail(StatusCode code, string message) => new(new Status(code, message));

    static List<string> JsonList(string json, string field)
    {
        try { return JsonSerializer.Deserialize<List<string>>(json) ?? new(); }
        catch (JsonException) { throw Fail(StatusCode.InvalidArgument, $"{field} must be a JSON array of paths"); }
    }

    // ---- Hello and model state ----

    public override Task<SayHelloResponse> SayHello(SayHelloRequest r, ServerCallContext c) =>
        Task.FromResult(new SayHelloResponse { Message = $"Hello {r.Name}" });

    public override Task<SayHelloResponse> SayHelloPyllm(SayHelloRequest r, ServerCallContext c)
    {
        lock (s.Lock) return Task.FromResult(new SayHelloResponse { Message = s.PyllmStatus });
    }

    public override Task<SetModelsResponse> SetModels(SetModelsRequest r, ServerCallContext c)
    {
        var paths = new[] { r.HasLlm ? r.Llm : null, r.HasEmbedder ? r.Embedder : null, r.HasRanker ? r.Ranker : null }
            .OfType<string>().ToArray();
        lock (s.Lock)
        {
            var missing = s.MissingInHub(paths);
            s.SetModelPaths = paths;
            s.ModelsLoaded = false;
            s.PyllmStatus = missing.Count == 0 ? "ready" : "error: models not in the hub: " + string.Join(", ", missing);
            return Task.FromResult(new SetModelsResponse { ModelsLoaded = missing.Count == 0 ? "Models are loaded" : s.PyllmStatus });
        }
    }

    public override Task<LoadModelsResponse> LoadModels(LoadModelsRequest r, ServerCallContext c)
    {
        lock (s.Lock)
        {
            // Without SetModels, the active assistant's models are the ones to load.
            var paths = s.SetModelPaths.Length > 0 ? s.SetModelPaths
                : (s.Assistant["models"] as JsonArray ?? new()).Select(m => (string?)m?["full_name"] ?? "").ToArray();
            s.ModelsLoaded = paths.Length > 0 && s.MissingInHub(paths).Count == 0;
            return Task.FromResult(new LoadModelsResponse { Status = s.ModelsLoaded });
        }
    }

    public override Task<UnloadModelsResponse> UnloadModels(UnloadModelsRequest r, ServerCallContext c)
    {
        lock (s.Lock)
        {
            var names = new List<string>();
            if (r.Llm && s.SetModelPaths.Length > 0) names.Add(s.SetModelPaths[0]);
            if (r.Llm) s.ModelsLoaded = false;
            return Task.FromResult(new UnloadModelsResponse { ModelsUnloaded = JsonSerializer.Serialize(names) });
        }
    }

    // ---- Config and assistant ----

    public override Task<GetClientConfigResponse> GetClientConfig(GetClientConfigRequest r, ServerCallContext c)
    {
        lock (s.Lock) return Task.FromResult(new GetClientConfigResponse { Data = s.ConfigJson() });
    }

    public override Task<SetActiveAssistantResponse> SetActiveAssistant(SetActiveAssistantRequest r, ServerCallContext c)
    {
        JsonArray? models;
        try { models = JsonNode.Parse(r.ModelsJson) as JsonArray; }
        catch (JsonException e) { return Task.FromResult(new SetActiveAssistantResponse { Message = "models_json is not JSON: " + e.Message }); }
        if (models == null)
            return Task.FromResult(new SetActiveAssistantResponse { Message = "models_json must be a JSON array" });
        var bad = models.FirstOrDefault(m => string.IsNullOrEmpty((string?)m?["full_name"]) || string.IsNullOrEmpty((string?)m?["model_type"]));
        if (bad != null)
            return Task.FromResult(new SetActiveAssistantResponse { Message = "a model has no full_name or model_type: " + bad?.ToJsonString() });
        lock (s.Lock)
        {
            s.Assistant["full_name"] = r.Assistant;
            s.Assistant["short_name"] = r.Assistant;
            s.Assistant["models"] = models;
        }
        return Task.FromResult(new SetActiveAssistantResponse { Success = true, Message = $"{models.Count} models set for {r.Assistant}" });
    }

    public override Task<SetParametersResponse> SetParameters(SetParametersRequest r, ServerCallContext c)
    {
        JsonObject json;
        try { json = JsonNode.Parse(r.ParametersJson) as JsonObject ?? throw Fail(StatusCode.InvalidArgument, "parameters_json must be a JSON object"); }
        catch (JsonException e) { throw Fail(StatusCode.InvalidArgument, "parameters_json is not JSON: " + e.Message); }
        lock (s.Lock) log.LogInformation("SetParameters: {Count} parameters", s.ApplyParameters(json));
        return Task.FromResult(new SetParametersResponse());
    }

    public override Task<ImportUserConfigResponse> ImportUserConfig(ImportUserConfigRequest r, ServerCallContext c)
    {
        if (!File.Exists(r.ImportPath))
            return Task.FromResult(new ImportUserConfigResponse { Message = "File not found: " + r.ImportPath });
        JsonObject? json;
        try { json = JsonNode.Parse(File.ReadAllText(r.ImportPath)) as JsonObject; }
        catch (JsonException e) { return Task.FromResult(new ImportUserConfigResponse { Message = "Not a valid config file: " + e.Message }); }
        if (json == null)
            return Task.FromResult(new ImportUserConfigResponse { Message = "Not a valid config file: a JSON object is expected" });
        // An exported config holds an "ActiveAssistant" object; a plain object is taken as the assistant's settings.
        var assistant = json["ActiveAssistant"] as JsonObject ?? json;
        int count = 0;
        lock (s.Lock)
            foreach (var (k, v) in assistant.ToList())
                if (k != "all_models") { s.Assistant[k] = v?.DeepClone(); count++; }
        return Task.FromResult(new ImportUserConfigResponse { Success = true, Message = $"Imported {count} settings from {Path.GetFileName(r.ImportPath)}" });
    }

    public override async Task<ExportUserConfigResponse> ExportUserConfig(ExportUserConfigRequest r, ServerCallContext c)
    {
        string json;
        lock (s.Lock) json = s.ConfigJson();
        try { await File.WriteAllTextAsync(r.ExportPath, json); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException)
        { return new ExportUserConfigResponse { Message = e.Message }; }
        return new ExportUserConfigResponse { Success = true, Message = "Exported to " + r.ExportPath };
    }

    // ---- Chat and sessions ----

    public override async Task Chat(ChatRequest r, IServerStreamWriter<ChatResponse> stream, ServerCallContext c)
    {
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(c.CancellationToken);
        var (answer, refs) = Compose(r);
        lock (s.Lock) s.RunningChats.Add(cts);
        var sent = new StringBuilder();
        try
        {
            foreach (var piece in Regex.Matches(answer, @"\S+\s*").Select(m => m.Value))
            {
                await Task.Delay(s.ChatDelayMs, cts.Token);
                var resp = new ChatResponse { Message = piece };
                if (sent.Length == 0) resp.References.AddRange(refs);
                await stream.WriteAsync(resp);
                sent.Append(piece);
            }
        }
        catch (Exception e) when (e is OperationCanceledException || cts.IsCancellationRequested) { log.LogInformation("Chat stopped after {Length} characters", sent.Length); }
        finally
        {
            lock (s.Lock)
            {
                s.RunningChats.Remove(cts);
                var session = s.Sessions.FirstOrDefault(x => x.Id == r.SessionId);
                if (session == null)
                    s.Sessions.Add(session = new ChatSessionState { Id = r.SessionId, Name = r.Prompt.Length > 40 ? r.Prompt[..40] : r.Prompt });
                session.Messages.Add(new ChatMessageState("user", r.Prompt, DateTime.Now, QueryType(r), r.HasAttachedFiles ? r.AttachedFiles : null));
                session.Messages.Add(new ChatMessageState("assistant", sent.ToString(), DateTime.Now, null, null));
            }
        }
    }

    static string? QueryType(ChatRequest r) => r.PromptOptions?.PromptTypeCase switch
    {
        PromptOptions.PromptTypeOneofCase.ScoreResumesPrompt => "Score_Resumes",
        PromptOptions.PromptTypeOneofCase.ScoreDocumentsPrompt => "Score_Documents",
        PromptOptions.PromptTypeOneofCase.SummarizePrompt => "Summarize",
        PromptOptions.PromptTypeOneofCase.QueryTablesPrompt => "Query_Tables",
        PromptOptions.PromptTypeOneofCase.QueryImagesPrompt => "QueryImages",
        PromptOptions.PromptTypeOneofCase.SuperAgentPrompt => "SuperAgent",
        _ => null
    };

    /// <summary>The reply: the prompt restated, the turn number, and the first line of each indexed or attached text file that shares a word with the prompt.</summary>
    (string, List<Reference>) Compose(ChatRequest r)
    {
        var attached = r.HasAttachedFiles ? JsonList(r.AttachedFiles, "attachedFiles") : new();
        List<string> files;
        lock (s.Lock) files = s.Files.Select(f => f.Path).Concat(attached).Distinct().ToList();
        var words = Regex.Matches(r.Prompt.ToLowerInvariant(), @"\w{3,}").Select(m => m.Value).ToHashSet();
        var sb = new StringBuilder();
        var type = QueryType(r);
        sb.Append(type == null ? "" : $"[{type}] ").Append($"You asked: \"{r.Prompt}\".");
        if (r.History.Count > 0) sb.Append($" This is turn {r.History.Count(h => h.Role == "user") + 1} of the conversation.");
        var refs = new List<Reference>();
        foreach (var f in files.Where(f => File.Exists(f) && TextTypes.Contains(Path.GetExtension(f).ToLowerInvariant())))
        {
            var line = File.ReadLines(f).FirstOrDefault(l => Regex.Matches(l.ToLowerInvariant(), @"\w{3,}").Any(m => words.Contains(m.Value)));
            if (line == null) continue;
            sb.Append($"\n\nFrom {Path.GetFileName(f)}: {line.Trim()}");
            refs.Add(new Reference { File = f });
        }
        if (attached.Count > 0) sb.Append("\n\nAttached: " + string.Join(", ", attached.Select(Path.GetFileName)));
        return (sb.ToString(), refs);
    }

    void CancelChats()
    {
        List<CancellationTokenSource> running;
        lock (s.Lock) running = s.RunningChats.ToList();
        foreach (var cts in running)
            try { cts.Cancel(); } catch (ObjectDisposedException) { }
    }

    public override Task<StopChatResponse> StopChat(StopChatRequest r, ServerCallContext c)
    {
        CancelChats();
        return Task.FromResult(new StopChatResponse());
    }

    public override Task<GetChatHistoryResponse> GetChatHistory(GetChatHistoryRequest r, ServerCallContext c)
    {
        lock (s.Lock)
        {
            if (s.Sessions.Count == 0) return Task.FromResult(new GetChatHistoryResponse { Data = "" });
            var data = s.Sessions.Select(x => new
            {
                sid = x.Id, name = x.Name, date = x.Date,
                messages = x.Messages.Select(m => new { sender = m.Sender, text = m.Text, timestamp = m.Timestamp, queryType = m.QueryType, attachedFilesJson = m.AttachedFilesJson })
            });
            return Task.FromResult(new GetChatHistoryResponse { Data = JsonSerializer.Serialize(data) });
        }
    }

    public override Task<SetSessionNameResponse> SetSessionName(SetSessionNameRequest r, ServerCallContext c)
    {
        lock (s.Lock)
        {
            var session = s.Sessions.FirstOrDefault(x => x.Id == r.SessionId);
            if (session != null && !string.IsNullOrWhiteSpace(r.SessionName)) session.Name = r.SessionName;
            return Task.FromResult(new SetSessionNameResponse { Success = session != null && !string.IsNullOrWhiteSpace(r.SessionName) });
        }
    }

    public override Task<RemoveSessionResponse> RemoveSession(RemoveSessionRequest r, ServerCallContext c)
    {
        lock (s.Lock) return Task.FromResult(new RemoveSessionResponse { Success = s.Sessions.RemoveAll(x => x.Id == r.SessionId) > 0 });
    }

    public override Task<DisconnectClientResponse> DisconnectClient(DisconnectClientRequest r, ServerCallContext c)
    {
        lock (s.Lock) s.Disconnects++;
        CancelChats();
        log.LogInformation("Client disconnected ({Count} so far)", s.Disconnects);
        return Task.FromResult(new DisconnectClientResponse());
    }

    // ---- Knowledge base ----

    public override async Task AddFiles(AddFilesRequest r, IServerStreamWriter<AddFilesResponse> stream, ServerCallContext c)
    {
        var done = new List<string>();
        foreach (var path in JsonList(r.FilesToUpload, "filesToUpload"))
        {
            if (!File.Exists(path)) throw Fail(StatusCode.NotFound, "File not found: " + path);
            // The file is read through in chunks; progress is the share of bytes read.
            await using (var fs = File.OpenRead(path))
            {
                var buf = new byte[Math.Clamp(fs.Length / 4 + 1, 1, 1 << 20)];
                int last = -1;
                do
                {
                    int p = fs.Length == 0 ? 100 : (int)(fs.Position * 100 / fs.Length);
                    if (p != last) await stream.WriteAsync(new AddFilesResponse { FilesUploaded = JsonSerializer.Serialize(done), CurrentFileUploading = path, CurrentFileProgress = p.ToString() });
                    last = p;
                } while (await fs.ReadAsync(buf, c.CancellationToken) > 0);
            }
            var info = new FileInfo(path);
            lock (s.Lock)
            {
                s.Files.RemoveAll(f => f.Path == path);
                s.Files.Add(new IndexedFile(path, info.Extension, info.Length, DateTime.Now));
            }
            done.Add(path);
        }
        await stream.WriteAsync(new AddFilesResponse { FilesUploaded = JsonSerializer.Serialize(done) });
    }

    public override Task<GetFileListResponse> GetFileList(GetFileListRequest r, ServerCallContext c)
    {
        lock (s.Lock)
        {
            var list = s.Files
                .Where(f => r.FileType == "" || f.FileType.TrimStart('.').Equals(r.FileType.TrimStart('.'), StringComparison.OrdinalIgnoreCase))
                .Select(f => new object[] { f.Path, new { fileType = f.FileType, size = f.Size, dateAdded = f.DateAdded } });
            return Task.FromResult(new GetFileListResponse { FileList = JsonSerializer.Serialize(list) });
        }
    }

    public override Task<RemoveFilesResponse> RemoveFiles(RemoveFilesRequest r, ServerCallContext c)
    {
        var paths = JsonList(r.FilesToRemove, "filesToRemove");
        lock (s.Lock)
        {
            var removed = s.Files.Where(f => paths.Contains(f.Path)).Select(f => f.Path).ToList();
            s.Files.RemoveAll(f => removed.Contains(f.Path));
            return Task.FromResult(new RemoveFilesResponse { FilesRemoved = JsonSerializer.Serialize(removed) });
        }
    }

    // ---- Model hub ----

    /// <summary>Copies a model from the download source: the URL's part after the download endpoint (or after the host),
    /// or failing that its last segments, names a folder or file there.</summary>
    public override async Task DownloadFiles(DownloadFilesRequest r, IServerStreamWriter<DownloadFilesResponse> stream, ServerCallContext c)
    {
        var url = r.FileUrl.Replace('\\', '/');
        var root = s.DownloadSource.Replace('\\', '/');
        var rel = url.StartsWith(root + "/") ? url[(root.Length + 1)..] : Regex.Replace(url, @"^[a-zA-Z][\w+.-]*://[^/]*/?", "");
        var segs = rel.Split('/', StringSplitOptions.RemoveEmptyEntries);
        var source = Enumerable.Range(0, segs.Length).Select(i => Path.Combine(s.DownloadSource, Path.Combine(segs[i..])))
            .FirstOrDefault(p => Directory.Exists(p) || File.Exists(p))
            ?? throw Fail(StatusCode.NotFound, $"Nothing at {r.FileUrl} in the download source {s.DownloadSource}");
        if (string.IsNullOrWhiteSpace(r.LocalPath)) throw Fail(StatusCode.InvalidArgument, "localPath is empty");

        var files = Directory.Exists(source)
            ? Directory.GetFiles(source, "*", SearchOption.AllDirectories).Select(f => (f, Path.GetRelativePath(source, f))).ToList()
            : new() { (source, Path.GetFileName(source)) };
        long total = Math.Max(1, files.Sum(f => new FileInfo(f.Item1).Length)), copied = 0;
        Directory.CreateDirectory(r.LocalPath);
        await stream.WriteAsync(new DownloadFilesResponse { Progress = 0 });
        foreach (var (from, relPath) in files)
        {
            var to = Path.Combine(r.LocalPath, relPath);
            Directory.CreateDirectory(Path.GetDirectoryName(to)!);
            File.Copy(from, to, true);
            copied += new FileInfo(from).Length;
            await stream.WriteAsync(new DownloadFilesResponse { Progress = (int)(copied * 100 / total), FileDownloaded = to });
        }
        await stream.WriteAsync(new DownloadFilesResponse { Progress = 100, FileDownloaded = r.LocalPath });
    }

    public override Task<UploadModelResponse> UploadModel(UploadModelRequest r, ServerCallContext c)
    {
        if (string.IsNullOrWhiteSpace(r.Model) || r.Model.IndexOfAny(new[] { '/', '\\' }) >= 0) throw Fail(StatusCode.InvalidArgument, "Bad model name: " + r.Model);
        if (!Directory.Exists(r.SourceDir)) throw Fail(StatusCode.NotFound, "Source folder not found: " + r.SourceDir);
        var target = s.HubPath(r.Model);
        // A folder already in place (downloaded or converted in the hub) is only registered; a model the hub holds is replaced.
        if (Path.GetFullPath(r.SourceDir).TrimEnd('/', '\\') != target)
        {
            if (Directory.Exists(target)) Directory.Delete(target, true);
            CopyDir(r.SourceDir, target);
            if (r.MoveDirectory) Directory.Delete(r.SourceDir, true);
        }
        lock (s.Lock) s.Uploaded[r.Model] = (r.ModelType, r.DownloadLink);
        return Task.FromResult(new UploadModelResponse());
    }

    static void CopyDir(string from, string to)
    {
        foreach (var f in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
        {
            var dest = Path.Combine(to, Path.GetRelativePath(from, f));
            Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
            File.Copy(f, dest);
        }
        Directory.CreateDirectory(to);
    }

    /// <summary>Checks the folder holds files and records the conversion parameters in conversion.json beside them.</summary>
    public override async Task<ConvertModelResponse> ConvertModel(ConvertModelRequest r, ServerCallContext c)
    {
        if (!Directory.Exists(r.ModelPath)) return new ConvertModelResponse { Message = "Model folder not found: " + r.ModelPath };
        if (!Directory.EnumerateFiles(r.ModelPath, "*", SearchOption.AllDirectories).Any()) return new ConvertModelResponse { Message = "Model folder is empty: " + r.ModelPath };
        var record = new JsonObject { ["source"] = r.ModelPath, ["parameters"] = r.Parameters, ["date"] = DateTime.Now };
        await File.WriteAllTextAsync(Path.Combine(r.ModelPath, "conversion.json"), record.ToJsonString());
        return new ConvertModelResponse();
    }

    public override Task<RemoveModelResponse> RemoveModel(RemoveModelRequest r, ServerCallContext c)
    {
        var dir = s.HubPath(r.ModelName);
        if (string.IsNullOrWhiteSpace(r.ModelName) || !Directory.Exists(dir))
            return Task.FromResult(new RemoveModelResponse { Message = "Model not found in the hub: " + r.ModelName });
        Directory.Delete(dir, true);
        lock (s.Lock) s.Uploaded.Remove(r.ModelName);
        return Task.FromResult(new RemoveModelResponse());
    }

    // ---- MCP servers and agents ----

    public override Task<GetMCPServersResponse> GetMCPServers(GetMCPServersRequest r, ServerCallContext c)
    {
        lock (s.Lock) return Task.FromResult(new GetMCPServersResponse { Servers = { s.Servers.Select(x => x.Clone()) } });
    }

    public override Task<AddMCPServerResponse> AddMCPServer(AddMCPServerRequest r, ServerCallContext c)
    {
        lock (s.Lock)
        {
            var (ok, msg) = CheckServer(r.Server, 0);
            if (ok) { var sv = r.Server.Clone(); sv.Id = s.NextServerId++; s.Servers.Add(sv); msg = $"Server {sv.ServerName} added with id {sv.Id}"; }
            return Task.FromResult(new AddMCPServerResponse { Success = ok, Message = msg });
        }
    }

    public override Task<EditMCPServerResponse> EditMCPServer(EditMCPServerRequest r, ServerCallContext c)
    {
        lock (s.Lock)
        {
            int i = s.Servers.FindIndex(x => x.Id == r.Server?.Id);
            var (ok, msg) = i < 0 ? (false, $"No server with id {r.Server?.Id}") : CheckServer(r.Server!, r.Server!.Id);
            if (ok) { s.Servers[i] = r.Server!.Clone(); msg = $"Server {r.Server.ServerName} updated"; }
            return Task.FromResult(new EditMCPServerResponse { Success = ok, Message = msg });
        }
    }

    (bool, string) CheckServer(MCPServer? sv, int id)
    {
        if (sv == null || string.IsNullOrWhiteSpace(sv.ServerName)) return (false, "The server needs a name");
        if (string.IsNullOrWhiteSpace(sv.Command) && string.IsNullOrWhiteSpace(sv.Url)) return (false, "The server needs a command or a URL");
        if (s.Servers.Any(x => x.Id != id && x.ServerName == sv.ServerName)) return (false, $"A server named {sv.ServerName} exists");
        return (true, "");
    }

    public override Task<RemoveMCPServerResponse> RemoveMCPServer(RemoveMCPServerRequest r, ServerCallContext c)
    {
        lock (s.Lock)
        {
            var sv = s.Servers.FirstOrDefault(x => x.ServerName == r.ServerName);
            if (sv == null) return Task.FromResult(new RemoveMCPServerResponse { Message = "No server named " + r.ServerName });
            s.Servers.Remove(sv);
            foreach (var a in s.Agents) a.ServerIds.Remove(sv.Id);
            return Task.FromResult(new RemoveMCPServerResponse { Success = true, Message = $"Server {r.ServerName} removed" });
        }
    }

    public override Task<GetActiveMCPServersResponse> GetActiveMCPServers(GetActiveMCPServersRequest r, ServerCallContext c)
    {
        lock (s.Lock)
        {
            var ids = s.Agents.Where(a => s.ActiveAgents.Contains(a.Name)).SelectMany(a => a.ServerIds).ToHashSet();
            return Task.FromResult(new GetActiveMCPServersResponse { Names = { s.Servers.Where(x => ids.Contains(x.Id)).Select(x => x.ServerName) } });
        }
    }

    public override Task<GetMCPAgentsResponse> GetMCPAgents(GetMCPAgentsRequest r, ServerCallContext c)
    {
        lock (s.Lock) return Task.FromResult(new GetMCPAgentsResponse { Agents = { s.Agents.Select(a => a.Clone()) } });
    }

    public override Task<GetActiveMCPAgentsResponse> GetActiveMCPAgents(GetActiveMCPAgentsRequest r, ServerCallContext c)
    {
        lock (s.Lock) return Task.FromResult(new GetActiveMCPAgentsResponse { Names = { s.Agents.Where(a => s.ActiveAgents.Contains(a.Name)).Select(a => a.Name) } });
    }

    (bool, string) CheckAgent(MCPAgent? a, int id)
    {
        if (a == null || string.IsNullOrWhiteSpace(a.Name)) return (false, "The agent needs a name");
        if (s.Agents.Any(x => x.Id != id && x.Name == a.Name)) return (false, $"An agent named {a.Name} exists");
        var unknown = a.ServerIds.Where(i => s.Servers.All(x => x.Id != i)).ToList();
        return unknown.Count > 0 ? (false, "Unknown server ids: " + string.Join(", ", unknown)) : (true, "");
    }

    public override Task<AddMCPAgentResponse> AddMCPAgent(AddMCPAgentRequest r, ServerCallContext c)
    {
        lock (s.Lock)
        {
            var (ok, msg) = CheckAgent(r.Agent, 0);
            if (ok) { var a = r.Agent.Clone(); a.Id = s.NextAgentId++; s.Agents.Add(a); msg = $"Agent {a.Name} added with id {a.Id}"; }
            return Task.FromResult(new AddMCPAgentResponse { Success = ok, Message = msg });
        }
    }

    public override Task<EditMCPAgentResponse> EditMCPAgent(EditMCPAgentRequest r, ServerCallContext c)
    {
        lock (s.Lock)
        {
            int i = s.Agents.FindIndex(x => x.Id == r.Agent?.Id);
            var (ok, msg) = i < 0 ? (false, $"No agent with id {r.Agent?.Id}") : CheckAgent(r.Agent, r.Agent!.Id);
            if (ok)
            {
                if (s.ActiveAgents.Remove(s.Agents[i].Name)) s.ActiveAgents.Add(r.Agent!.Name);
                s.Agents[i] = r.Agent!.Clone();
                msg = $"Agent {r.Agent.Name} updated";
            }
            return Task.FromResult(new EditMCPAgentResponse { Success = ok, Message = msg });
        }
    }

    public override Task<RemoveMCPAgentResponse> RemoveMCPAgent(RemoveMCPAgentRequest r, ServerCallContext c)
    {
        lock (s.Lock)
        {
            bool ok = s.Agents.RemoveAll(a => a.Name == r.AgentName) > 0;
            s.ActiveAgents.Remove(r.AgentName);
            return Task.FromResult(new RemoveMCPAgentResponse { Success = ok, Message = ok ? $"Agent {r.AgentName} removed" : "No agent named " + r.AgentName });
        }
    }

    public override Task<StartMCPAgentResponse> StartMCPAgent(StartMCPAgentRequest r, ServerCallContext c)
    {
        lock (s.Lock)
        {
            if (s.Agents.All(a => a.Name != r.AgentName)) return Task.FromResult(new StartMCPAgentResponse { Message = "No agent named " + r.AgentName });
            bool started = s.ActiveAgents.Add(r.AgentName);
            return Task.FromResult(new StartMCPAgentResponse { Success = true, Message = started ? $"Agent {r.AgentName} started" : $"Agent {r.AgentName} was running" });
        }
    }

    public override Task<StopMCPAgentResponse> StopMCPAgent(StopMCPAgentRequest r, ServerCallContext c)
    {
        lock (s.Lock)
        {
            if (s.Agents.All(a => a.Name != r.AgentName)) return Task.FromResult(new StopMCPAgentResponse { Message = "No agent named " + r.AgentName });
            bool stopped = s.ActiveAgents.Remove(r.AgentName);
            return Task.FromResult(new StopMCPAgentResponse { Success = true, Message = stopped ? $"Agent {r.AgentName} stopped" : $"Agent {r.AgentName} was not running" });
        }
    }
}
