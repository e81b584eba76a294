// Stand-in for the outside web APIs that 001_AISuperBuild calls: the Hugging Face and ModelScope model
// APIs (HuggingFaceTagService) and the ModelScope MCP marketplace API (McpDataService, MCPMarketplaceViewModel);
// the real ones are not reachable here. Answers from data/models.json and data/mcp_servers.json
// (folder overridable with --DataDir). Listens on http://localhost:5010 unless --urls is given.
//   GET {base}/api/models/{org}/{name}            Hugging Face shape: id, pipeline_tag, tags
//   GET {base}/api/v1/models/{org}/{name}         ModelScope shape: Data.Tasks[].Name, Data.Tags
//   PUT {base}/openapi/v1/mcp/servers             body PageNumber, PageSize, Search, SortType, Filter{IsHosted, Category}
//                                                 (snake_case keys too); SortType 1 = most viewed, 2 = name A-Z
//   GET {base}/openapi/v1/mcp/servers/{id}        one server with its server_config
using System.Text.Json;
using System.Text.Json.Nodes;

var builder = WebApplication.CreateBuilder(args);
if (builder.Configuration["urls"] is null)
{
    builder.WebHost.UseUrls("http://localhost:5010");
}
var app = builder.Build();

var dataDir = app.Configuration["DataDir"] ?? Path.Combine(AppContext.BaseDirectory, "data");
var comments = new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip };
var models = JsonNode.Parse(File.ReadAllText(Path.Combine(dataDir, "models.json")), null, comments)!.AsObject()
    .ToDictionary(p => p.Key, p => p.Value!.AsObject(), StringComparer.OrdinalIgnoreCase);
var servers = JsonNode.Parse(File.ReadAllText(Path.Combine(dataDir, "mcp_servers.json")), null, comments)!.AsArray()
    .Select(n => n!.AsObject()).ToList();

app.MapGet("/api/models/{**modelId}", (string modelId) =>
{
    if (!models.TryGetValue(modelId, out var m))
    {
        return Results.NotFound(new { error = $"Repository {modelId} not found" });
    }
    return Results.Json(new JsonObject
    {
        ["id"] = modelId,
        ["modelId"] = modelId,
        ["pipeline_tag"] = m["pipeline_tag"]?.DeepClone(),
        ["tags"] = m["tags"]?.DeepClone() ?? new JsonArray()
    });
});

app.MapGet("/api/v1/models/{**modelId}", (string modelId) =>
{
    if (!models.TryGetValue(modelId, out var m))
    {
        return Results.NotFound(new { Code = 404, Success = false, Message = $"model {modelId} not found" });
    }
    // ModelScope task names; without a "tasks" entry the pipeline tag is the only task.
    var tasks = m["tasks"]?.AsArray().Select(t => (string?)t) ?? new[] { (string?)m["pipeline_tag"] }.Where(t => t != null);
    return Results.Json(new JsonObject
    {
        ["Code"] = 200,
        ["Success"] = true,
        ["Data"] = new JsonObject
        {
            ["Path"] = modelId.Split('/')[0],
            ["Name"] = modelId.Split('/')[^1],
            ["Tasks"] = new JsonArray(tasks.Select(t => (JsonNode)new JsonObject { ["Name"] = t }).ToArray()),
            ["Tags"] = m["tags"]?.DeepClone() ?? new JsonArray()
        }
    });
});

app.MapPut("/openapi/v1/mcp/servers", async (HttpRequest request) =>
{
    JsonElement body;
    try
    {
        body = (await JsonDocument.ParseAsync(request.Body)).RootElement;
    }
    catch (JsonException)
    {
        return Results.BadRequest(new { success = false, message = "body is not JSON" });
    }
    int pageNumber = Math.Max(1, Field(body, "PageNumber")?.GetInt32() ?? 1);
    int pageSize = Field(body, "PageSize")?.GetInt32() is int s && s > 0 ? s : 20;
    string search = Field(body, "Search")?.GetString() ?? "";
    int sortType = Field(body, "SortType")?.GetInt32() ?? 1;
    var filter = Field(body, "Filter");
    bool? hosted = filter is { } f1 && Field(f1, "IsHosted") is { } h ? h.GetBoolean() : null;
    string? category = filter is { } f2 ? Field(f2, "Category")?.GetString() : null;

    var found = servers.Where(sv =>
        (hosted is null || ((bool?)sv["is_hosted"] ?? false) == hosted) &&
        (string.IsNullOrEmpty(category) || Texts(sv["categories"]).Contains(category, StringComparer.OrdinalIgnoreCase)) &&
        (search == "" || new[] { sv["name"], sv["description"], sv["publisher"], sv["locales"]?["en"]?["name"], sv["locales"]?["en"]?["description"] }
            .Select(n => (string?)n).Concat(Texts(sv["tags"])).Concat(Texts(sv["categories"]))
            .Any(t => t?.Contains(search, StringComparison.OrdinalIgnoreCase) == true)));
    found = sortType switch
    {
        1 => found.OrderByDescending(sv => (int?)sv["view_count"] ?? 0),
        2 => found.OrderBy(sv => (string?)sv["locales"]?["en"]?["name"] ?? (string?)sv["name"], StringComparer.OrdinalIgnoreCase),
        _ => found
    };
    var all = found.ToList();
    var page = all.Skip((pageNumber - 1) * pageSize).Take(pageSize).Select(sv =>
    {
        var item = sv.DeepClone().AsObject();
        item.Remove("server_config");
        return (JsonNode)item;
    });
    return Results.Json(new JsonObject
    {
        ["success"] = true,
        ["message"] = "",
        ["data"] = new JsonObject { ["total_count"] = all.Count, ["mcp_server_list"] = new JsonArray(page.ToArray()) }
    });
});

app.MapGet("/openapi/v1/mcp/servers/{id}", (string id) =>
{
    id = Uri.UnescapeDataString(id);
    var sv = servers.FirstOrDefault(s => (string?)s["id"] == id);
    return sv is null
        ? Results.NotFound(new { success = false, message = $"mcp server {id} not found" })
        : Results.Json(new JsonObject { ["success"] = true, ["message"] = "", ["data"] = sv.DeepClone() });
});

app.Run();

// A body key in PascalCase or snake_case ("PageNumber", "page_number"); a JSON null counts as absent.
static JsonElement? Field(JsonElement obj, string name) =>
    obj.ValueKind != JsonValueKind.Object ? null : obj.EnumerateObject()
        .Where(p => p.Value.ValueKind != JsonValueKind.Null && p.Name.Replace("_", "").Equals(name, StringComparison.OrdinalIgnoreCase))
        .Select(p => (JsonElement?)p.Value).FirstOrDefault();

static IEnumerable<string?> Texts(JsonNode? array) => array?.AsArray().Select(n => (string?)n) ?? Enumerable.Empty<string?>();
