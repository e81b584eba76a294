// Stand-in for the local LLM/RAG middleware: the state it keeps between calls (chat sessions,
// indexed files, the active assistant, the model hub folder and its download source, MCP servers and agents).
using System.Text.Json.Nodes;
using SuperBuilderWinService;

namespace SuperBuilderMiddleware;

public class ChatSessionState
{
    public int Id;
    public string Name = "";
    public DateTime Date = DateTime.Now;
    public List<ChatMessageState> Messages = new();
}

public record ChatMessageState(string Sender, string Text, DateTime Timestamp, string? QueryType, string? AttachedFilesJson);

public record IndexedFile(string Path, string FileType, long Size, DateTime DateAdded);

public class MiddlewareState
{
    public readonly object Lock = new();
    public readonly string ModelHub;
    public readonly string DownloadSource;
    public readonly int ChatDelayMs;

    public readonly List<ChatSessionState> Sessions = new();
    public readonly HashSet<CancellationTokenSource> RunningChats = new();
    public readonly List<IndexedFile> Files = new();

    // The active assistant as GetClientConfig reports it: names, models, the last parameters JSON and the flat parameter keys.
    public JsonObject Assistant = new();
    // Models uploaded into the hub: name -> (model_type, download_link).
    public readonly Dictionary<string, (string Type, string Link)> Uploaded = new();
    public string[] SetModelPaths = Array.Empty<string>();
    public bool ModelsLoaded;
    public string PyllmStatus = "ready";
    public int Disconnects;

    public readonly List<MCPServer> Servers = new();
    public readonly List<MCPAgent> Agents = new();
    public readonly HashSet<string> ActiveAgents = new();
    public int NextServerId = 1, NextAgentId = 1;

    public MiddlewareState(IConfiguration config)
    {
        ModelHub = Path.GetFullPath(config["ModelHub"] ?? "middleware_data/local_models");
        DownloadSource = Path.GetFullPath(config["DownloadSource"] ?? "middleware_data/model_source");
        ChatDelayMs = config.GetValue("ChatDelayMs", 30);
        Directory.CreateDirectory(ModelHub);
        Directory.CreateDirectory(DownloadSource);

        // The configured assistant starts with the first model of each type that the download source offers.
        var models = new JsonArray();
        foreach (var group in AllModels().Where(m => (string?)m["model_creator_type"] == "ConfigCreated").GroupBy(m => (string?)m["model_type"]))
            models.Add(group.First().DeepClone());
        Assistant = new JsonObject { ["full_name"] = "SA", ["short_name"] = "SA", ["models"] = models, ["parameters"] = "" };
    }

    public string HubPath(string name) => Path.Combine(ModelHub, name);

    /// <summary>The model catalogue: every folder of the download source (ConfigCreated), then the hub's other folders.</summary>
    public List<JsonObject> AllModels()
    {
        var list = new List<JsonObject>();
        foreach (var dir in Directory.GetDirectories(DownloadSource).Order())
        {
            var name = Path.GetFileName(dir);
            list.Add(ModelEntry(name, DetectType(dir), DownloadSource.Replace('\\', '/') + "/" + name, "ConfigCreated"));
        }
        foreach (var dir in Directory.GetDirectories(ModelHub).Order())
        {
            var name = Path.GetFileName(dir);
            if (list.Any(m => (string?)m["full_name"] == name)) continue;
            var up = Uploaded.TryGetValue(name, out var u) ? u : (Type: DetectType(dir), Link: "");
            list.Add(ModelEntry(name, up.Type, up.Link, "Uploaded"));
        }
        return list;
    }

    static JsonObject ModelEntry(string name, string type, string link, string creator) => new()
    {
        ["short_name"] = name, ["full_name"] = name, ["model_type"] = type, ["download_link"] = link,
        ["model_card"] = link, ["commit_id"] = "", ["model_creator_type"] = creator, ["custom_parameters"] = ""
    };

    /// <summary>A "model_type:" line in the folder's README.md wins; otherwise the folder name tells.</summary>
    static string DetectType(string dir)
    {
        var readme = Path.Combine(dir, "README.md");
        if (File.Exists(readme))
        {
            var line = File.ReadLines(readme).FirstOrDefault(l => l.TrimStart().StartsWith("model_type:"));
            if (line != null) return line.Split(':', 2)[1].Trim();
        }
        var n = Path.GetFileName(dir).ToLowerInvariant();
        return n.Contains("rerank") ? "ranker_model" : n.Contains("embed") || n.StartsWith("bge") ? "embedding_model" : "chat_model";
    }

    /// <summary>The names of the given model paths (Windows or local separators) that have no folder in the hub.</summary>
    public List<string> MissingInHub(IEnumerable<string> paths) => paths
        .Select(p => p.Replace('\\', '/').TrimEnd('/').Split('/').Last())
        .Where(n => n.Length == 0 || !Directory.Exists(HubPath(n))).ToList();

    public string ConfigJson()
    {
        var assistant = (JsonObject)Assistant.DeepClone();
        assistant["is_active"] = true;
        assistant["features"] = new JsonArray(PromptOptions.Descriptor.Oneofs[0].Fields.Select(f => (JsonNode?)JsonValue.Create(f.Name)).ToArray());
        assistant["all_models"] = new JsonArray(AllModels().Select(m => (JsonNode?)m).ToArray());
        return new JsonObject
        {
            ["local_model_hub"] = ModelHub,
            ["vectordb_path"] = Path.Combine(Path.GetDirectoryName(ModelHub)!, "vectordb"),
            ["software_update_flag"] = false,
            ["download_endpoint"] = DownloadSource.Replace('\\', '/'),
            ["is_admin"] = false,
            ["ActiveAssistant"] = assistant
        }.ToJsonString();
    }

    /// <summary>Sets the flat parameter keys: from a {"categories":[{"fields":[{name,user_value,default_value}]}]} tree or a flat object.</summary>
    public int ApplyParameters(JsonObject json)
    {
        int count = 0;
        if (json["categories"] is JsonArray cats)
        {
            foreach (var f in cats.SelectMany(c => c?["fields"] as JsonArray ?? new JsonArray()))
                if (f?["name"]?.GetValue<string>() is string name) { Assistant[name] = (f["user_value"] ?? f["default_value"])?.DeepClone(); count++; }
        }
        else
            foreach (var (k, v) in json.ToList()) { Assistant[k] = v?.DeepClone(); count++; }
        Assistant["parameters"] = json.ToJsonString();
        return count;
    }
}
