using System.Net;
using System.Net.Sockets;
using AISuperBuild.Helpers;
using AISuperBuild.Models;
using AISuperBuild.Services.Configuration;
using AISuperBuild.Services.Model;
using AISuperBuild.Services.ModelService;
using AISuperBuild.ViewModels;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json.Linq;
using Xunit;

namespace AISuperBuild.Tests;

/// <summary>
/// Model management through the services: the middleware stand-in copies models from its source
/// folder into its hub, as the real one downloads them.
/// </summary>
[Collection("AppData")]
public class ModelTests : AppDataTest
{
    /// <summary>
    /// Four source folders are offered. Only Phi gets content, in the constructor below.
    /// </summary>
    private readonly MiddlewareStub _middleware = new("Phi-chat-int4", "Qwen-chat-int4", "bge-small-embed", "bge-reranker-small");
    private readonly ConfigService _config;
    private readonly ModelService _models;
    private readonly ModelDownloadService _download;
    private readonly ModelUploadService _upload;
    private readonly ModelPipelineService _pipeline;
    private readonly ModelConversionService _conversion;

    public ModelTests()
    {
        // A known file content lets the download test check that the bytes really reached the hub.
        File.WriteAllText(Path.Combine(_middleware.Source, "Phi-chat-int4", "model.bin"), "weights");
        _config = new ConfigService(_middleware.Client);
        _models = new ModelService(_config, _middleware.Client, new HuggingFaceTagService());
        _download = new ModelDownloadService(_middleware.Client, _config);
        _upload = new ModelUploadService(_middleware.Client);
        _conversion = new ModelConversionService(_middleware.Client);
        // The pipeline gets the same download, conversion and upload instances that the tests
        // subscribe to, so their events report the pipeline's jobs.
        _pipeline = new ModelPipelineService(_download, _conversion, _upload, _config);
    }

    public override void Dispose()
    {
        _middleware.Dispose();
        base.Dispose();
    }

    /// <summary>
    /// This helper creates the folder, adds a README.md only when text is given, and returns the
    /// full path.
    /// </summary>
    private string Folder(string parent, string name, string? readme = null)
    {
        var dir = Directory.CreateDirectory(Path.Combine(parent, name)).FullName;
        if (readme != null) File.WriteAllText(Path.Combine(dir, "README.md"), readme);
        return dir;
    }

    private ModelItem Model(string name) => _models.GetAllModels().Single(m => m.ModelInfo.FullName == name);

    /// <summary>
    /// This is the async twin of a blocking poll. It yields through Task.Delay every 50 ms and
    /// throws after 20 seconds.
    /// </summary>
    private static async Task WaitFor(Func<bool> done)
    {
        for (var deadline = DateTime.Now.AddSeconds(20); !done(); await Task.Delay(50))
            if (DateTime.Now > deadline) throw new TimeoutException();
    }

    [Fact]
    public async Task DownloadThroughThePipelineInstallsTheModel()
    {
        // The hub starts empty, so a configured model first shows the Download status.
        await _config.LoadConfigAsync();
        var item = Model("Phi-chat-int4");
        Assert.Equal(ModelStatus.Download, item.Status);
        var progress = new List<int>();
        // Progress events may arrive on another thread, so the list is locked while adding.
        _download.DownloadProgressChanged += (_, p) => { lock (progress) progress.Add(p); };

        // The job is not awaited here. Its end is seen through the item's status changing to
        // Available.
        _pipeline.CreateDownloadJob(item);
        await WaitFor(() => item.Status == ModelStatus.Available);

        Assert.Equal("weights", File.ReadAllText(Path.Combine(_middleware.ModelHub, "Phi-chat-int4", "model.bin")));
        Assert.Contains(100, progress);
        // Reloading rebuilds the list from the middleware. Phi stays Available, and a model never
        // downloaded stays at Download.
        await _config.LoadConfigAsync();
        Assert.Equal(ModelStatus.Available, Model("Phi-chat-int4").Status);
        Assert.Equal(ModelStatus.Download, Model("bge-small-embed").Status);
    }

    [Fact]
    public async Task UploadCopiesALocalFolderIntoTheHub()
    {
        await _config.LoadConfigAsync();
        var folder = Folder(_home, "my-model", "model_type: chat_model");
        // A placeholder exists only in the app's list, with status ReadyForUploading, until an
        // upload gives it a hub folder.
        var item = _models.CreatePlaceholderModel("my-model", "chat_model");
        Assert.Equal(ModelStatus.ReadyForUploading, item.Status);

        // With moveDirectory false the source folder must still exist afterwards, as checked
        // below.
        await _pipeline.CreateUploadJob(item, folder, "chat_model", moveDirectory: false);

        Assert.Equal(ModelStatus.Available, item.Status);
        Assert.True(File.Exists(Path.Combine(_middleware.ModelHub, "my-model", "README.md")));
        Assert.True(Directory.Exists(folder));
        // The middleware now lists it, so the row survives the next refresh.
        await _config.LoadConfigAsync();
        Assert.Equal(ModelStatus.Available, Model("my-model").Status);
    }

    [Fact]
    public async Task AFailedStepEndsTheJob()
    {
        var uploads = new List<ModelStatus>();
        _upload.UploadStatusChanged += (_, s) => uploads.Add(s);
        string? error = null;
        // ??= keeps the first ConvertFailed message. Other statuses give null, which leaves error
        // unset until a failure happens.
        _conversion.ConversionStatusChanged += (_, s, m) => error ??= s == ModelStatus.ConvertFailed ? m : null;
        await _config.LoadConfigAsync();
        var empty = Folder(_home, "empty-model");
        var item = _models.CreatePlaceholderModel("empty-model", "chat_model");

        // Converting an empty folder is started without awaiting. The folder's name is expected to
        // show up in the error message.
        _pipeline.CreateLocalConversionJob(item, empty, "chat_model", "--weight-format int4");
        // Jobs run one after another: once a later job is done, the failed one is over.
        var missing = _models.CreatePlaceholderModel("missing-model", "chat_model");
        // Uploading a folder that does not exist makes the awaited job throw
        // InvalidOperationException.
        await Assert.ThrowsAsync<InvalidOperationException>(() => _pipeline.CreateUploadJob(missing, Path.Combine(_home, "missing-model"), "chat_model", false));

        Assert.Contains("empty", error);
        // Exactly two upload events are expected across both jobs, Uploading followed by
        // UploadFailed.
        Assert.Equal(new[] { ModelStatus.Uploading, ModelStatus.UploadFailed }, uploads);
        Assert.NotEqual(ModelStatus.Available, item.Status);
        // The failed conversion leaves no folder in the hub.
        Assert.False(Directory.Exists(Path.Combine(_middleware.ModelHub, "empty-model")));
    }

    [Fact]
    public async Task DeleteRemovesTheModelFromTheHub()
    {
        // These hub folders are created by hand. Phi becomes installed without a download, and
        // own-model is one the config does not list.
        Folder(_middleware.ModelHub, "Phi-chat-int4");
        Folder(_middleware.ModelHub, "own-model");
        await _config.LoadConfigAsync();
        Assert.Equal(ModelStatus.Available, Model("Phi-chat-int4").Status);

        await _models.RemoveModelAsync(Model("Phi-chat-int4"));
        await _models.RemoveModelAsync(Model("own-model"));

        // A configured model can be downloaded again; an uploaded one leaves the list.
        Assert.False(Directory.Exists(Path.Combine(_middleware.ModelHub, "Phi-chat-int4")));
        // Phi is still configured, so after deletion it returns to Download. own-model has no
        // config entry, so it leaves the list.
        Assert.Equal(ModelStatus.Download, Model("Phi-chat-int4").Status);
        Assert.DoesNotContain(_models.GetAllModels(), m => m.ModelInfo.FullName == "own-model");
        // bge-small-embed has no hub folder, so removing it is expected to throw.
        await Assert.ThrowsAnyAsync<Exception>(() => _models.RemoveModelAsync(Model("bge-small-embed")));
    }

    [Fact]
    public async Task OnlyAnInstalledModelCanBeDeleted()
    {
        await _config.LoadConfigAsync();
        var item = Model("Phi-chat-int4");
        // A model that is not downloaded cannot be deleted. IsDeletable turns true once the
        // download job installs it.
        Assert.False(item.IsDeletable);

        _pipeline.CreateDownloadJob(item);
        await WaitFor(() => item.IsDeletable);
        await _models.RemoveModelAsync(item);

        Assert.Equal(ModelStatus.Download, item.Status);
        Assert.False(item.IsDeletable);
    }

    [Fact]
    public async Task TagsComeFromTheModelApisThenTheReadme()
    {
        using (var hub = new ModelHubStub())
        {
            var settings = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
            { ["AppSettings:HuggingFaceUrl"] = hub.Url, ["AppSettings:ModelScopeUrl"] = hub.Url }).Build();
            var tags = new HuggingFaceTagService(settings);

            Assert.Equal(new[] { "Text-to-Text" }, await tags.GetTagsAsync("https://huggingface.co/Qwen/Qwen2.5-7B-Instruct"));
            Assert.Equal(new[] { "Embedding" }, await tags.GetTagsAsync("https://www.modelscope.cn/models/BAAI/bge-reranker-base"));
            // Answers are cached in model_info.json for the next start.
            Assert.True(new HuggingFaceTagService().TryGetTagsFromCache("https://huggingface.co/Qwen/Qwen2.5-7B-Instruct", "", out var cached));
            Assert.Equal(new[] { "Text-to-Text" }, cached);
        }

        // Models without a hub link: the pipeline_tag of the README's front matter in their folder.
        Folder(_middleware.ModelHub, "Phi-chat-int4", "---\nlicense: mit\npipeline_tag: image-text-to-text\n---\n# Phi");
        await _config.LoadConfigAsync();
        await WaitFor(() => Model("Phi-chat-int4").TypeTags.Contains("Image-Text-to-Text"));
        // bge-small-embed has neither a link nor a README, so it is expected to get the single tag
        // Unknown / Local.
        await WaitFor(() => Model("bge-small-embed").TypeTags.Count > 0);
        Assert.Equal(new[] { "Unknown / Local" }, Model("bge-small-embed").TypeTags);
    }

    [Fact]
    public async Task EveryModelGetsTagsWhenAPlaceholderIsAddedDuringALookup()
    {
        // The shared service is disposed so that only the service built below loads tags in this
        // test.
        _models.Dispose();
        // The listener accepts a connection but never answers it, which holds the tag lookup for
        // a-model open.
        var api = new TcpListener(IPAddress.Loopback, 0);
        api.Start();
        // LocalEndpoint formats as address:port, which gives an http URL on the listener's port.
        var settings = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?> { ["AppSettings:HuggingFaceUrl"] = "http://" + api.LocalEndpoint }).Build();
        var models = new ModelService(_config, _middleware.Client, new HuggingFaceTagService(settings));
        // a-model has a Hugging Face link and so waits on the listener. b-model has no link.
        await _middleware.Client.UploadModelAsync(Folder(_home, "a-model"), "a-model", "chat_model", false, "https://huggingface.co/org/a-model");
        await _middleware.Client.UploadModelAsync(Folder(_home, "b-model"), "b-model", "chat_model", false);

        await _config.LoadConfigAsync();
        // The tag loader waits for the API's answer on a-model while a placeholder joins the list; then the answer fails.
        using (await api.AcceptTcpClientAsync()) models.CreatePlaceholderModel("c-model", "chat_model");
        // Disposing the accepted client and stopping the listener make a-model's lookup fail after
        // the placeholder has joined the list.
        api.Stop();
        // b-model is expected to get tags anyway, so the loader must carry on after both the list
        // change and the failed lookup.
        await WaitFor(() => models.GetAllModels().Single(m => m.ModelInfo.FullName == "b-model").TypeTags.Count > 0);
    }

    [Fact]
    public async Task WithoutAHubFolderTheModelsAreListedForDownload()
    {
        await _config.LoadConfigAsync();
        // With an empty hub path, Initialize has no folder to find installed models in.
        _config.AppConfig!.LocalModelHub = "";

        _models.Initialize();
        // All four models offered by the source are expected to show as Download.
        Assert.Equal(4, _models.GetAllModels().Count(m => m.Status == ModelStatus.Download));
    }

    [Fact]
    public async Task SwitchingTheProfileSendsItsModelsAndParametersToTheMiddleware()
    {
        // Mine's three models get hub folders. Phi, used by Default, does not.
        foreach (var m in new[] { "Qwen-chat-int4", "bge-small-embed", "bge-reranker-small" }) Folder(_middleware.ModelHub, m);
        // Two profiles are written. Mine also sets temperature 0.5 and max_token 512, which are
        // expected later in the middleware's ActiveAssistant.
        File.WriteAllText(PathHelper.GetAssistantsConfigPath(), new JObject
        {
            ["Default"] = new JObject { ["LlmSelection"] = "Phi-chat-int4", ["IsAvailable"] = true },
            ["Mine"] = new JObject
            {
                ["LlmSelection"] = "Qwen-chat-int4", ["EmbeddingSelection"] = "bge-small-embed", ["RerankerSelection"] = "bge-reranker-small",
                ["temperature"] = 0.5, ["max_token"] = 512, ["IsAvailable"] = true
            }
        }.ToString());
        File.WriteAllText(PathHelper.GetCurrentAssistantModeConfigPath(), "{\"cur_assistant\": \"Default\"}");
        var vm = new AIModelManagerViewModel(_middleware.Client, _models, new ConfigUpdateService(), new SettingsService(_config), null!);
        await vm.LoadConfigurationsAsync();
        Assert.Equal(new[] { "Default", "Mine" }, vm.AvailableConfigurations.Select(c => c.DisplayName));
        var done = new TaskCompletionSource();
        // The switch is done once LoadingStateChanged reports false for busy. TrySetResult
        // tolerates the event firing more than once.
        vm.LoadingStateChanged += (busy, _) => { if (!busy) done.TrySetResult(); };

        // Setting the selected configuration to index 1, which is Mine, is what starts the switch.
        vm.SelectedConfiguration = vm.AvailableConfigurations[1];
        await done.Task.WaitAsync(TimeSpan.FromSeconds(30));

        // The middleware's config must now list Qwen among the active models, with Mine's
        // parameters.
        var active = JObject.Parse(await _middleware.Client.GetConfigAsync())["ActiveAssistant"]!;
        Assert.Contains("Qwen-chat-int4", active["models"]!.Select(m => (string?)m["full_name"]));
        Assert.Equal((0.5, 512), ((double)active["temperature"]!, (int)active["max_token"]!));
        Assert.Equal("ready", await _middleware.Client.CheckPyllmStatusAsync());
        // The local current-assistant file is rewritten to name Mine.
        Assert.Equal("Mine", (string?)JObject.Parse(File.ReadAllText(PathHelper.GetCurrentAssistantModeConfigPath()))["cur_assistant"]);
        Assert.True(_models.IsModelActive("Qwen-chat-int4"));
    }
}
