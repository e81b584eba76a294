using AISuperBuild.Models;
using AISuperBuild.Services.Configuration;
using AISuperBuild.Services.Model;
using AISuperBuild.Services.ModelService;
using Xunit;

namespace AISuperBuild.Tests;

/// <summary>
/// Model management through the services: the middleware stand-in copies models from its source
/// folder into its hub, as the real one downloads them.
/// </summary>
[Collection("AppData")]
public class ModelTests : IDisposable
{
    private readonly string _home = Directory.CreateTempSubdirectory("aisb-home").FullName;
    private readonly string? _oldHome = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
    private readonly MiddlewareStub _middleware = new("Phi-chat-int4", "bge-small-embed", "bge-reranker-small");
    private readonly ConfigService _config;
    private readonly ModelService _models;
    private readonly ModelDownloadService _download;
    private readonly ModelUploadService _upload;
    private readonly ModelPipelineService _pipeline;

    public ModelTests()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _home);
        File.WriteAllText(Path.Combine(_middleware.Source, "Phi-chat-int4", "model.bin"), "weights");
        _config = new ConfigService(_middleware.Client);
        _models = new ModelService(_config, _middleware.Client, new HuggingFaceTagService());
        _download = new ModelDownloadService(_middleware.Client, _config);
        _upload = new ModelUploadService(_middleware.Client);
        _pipeline = new ModelPipelineService(_download, new ModelConversionService(_middleware.Client), _upload, _config);
    }

    public void Dispose()
    {
        _middleware.Dispose();
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _oldHome);
        Directory.Delete(_home, true);
    }

    private ModelItem Model(string name) => _models.GetAllModels().Single(m => m.ModelInfo.FullName == name);

    private static async Task WaitFor(Func<bool> done)
    {
        for (var deadline = DateTime.Now.AddSeconds(20); !done(); await Task.Delay(50))
            if (DateTime.Now > deadline) throw new TimeoutException();
    }

    [Fact]
    public async Task DownloadThroughThePipelineInstallsTheModel()
    {
        await _config.LoadConfigAsync();
        var item = Model("Phi-chat-int4");
        Assert.Equal(ModelStatus.Download, item.Status);
        var progress = new List<int>();
        _download.DownloadProgressChanged += (_, p) => { lock (progress) progress.Add(p); };

        _pipeline.CreateDownloadJob(item);
        await WaitFor(() => item.Status == ModelStatus.Available);

        Assert.Equal("weights", File.ReadAllText(Path.Combine(_middleware.ModelHub, "Phi-chat-int4", "model.bin")));
        Assert.Contains(100, progress);
        await _config.LoadConfigAsync();
        Assert.Equal(ModelStatus.Available, Model("Phi-chat-int4").Status);
        Assert.Equal(ModelStatus.Download, Model("bge-small-embed").Status);
    }
}
