using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using AISuperBuild.Services.ClientService;
using Microsoft.Extensions.Configuration;

namespace AISuperBuild.Tests;

/// <summary>
/// The middleware stand-in run as a process on a free 127.0.0.1 port, with its model hub and
/// download source in a temp folder, and the app's gRPC client pointed at it.
/// </summary>
public sealed class MiddlewareStub : IDisposable
{
    private readonly Process _process;
    public string Url { get; }
    public string Dir { get; } = Directory.CreateTempSubdirectory("aisb-mw").FullName;
    public string ModelHub => Path.Combine(Dir, "hub");
    public string Source => Path.Combine(Dir, "source");
    public GrpcClientService Client { get; }

    /// <param name="sourceModels">Model folders the download source offers (the first of each type becomes active).</param>
    public MiddlewareStub(params string[] sourceModels)
    {
        foreach (var m in sourceModels) Directory.CreateDirectory(Path.Combine(Source, m));
        Url = FreeUrl();
        _process = Process.Start(new ProcessStartInfo("dotnet",
            $"SuperBuilderMiddleware.dll --urls {Url} --Kestrel:EndpointDefaults:Protocols=Http2 --Middleware:ModelHub={ModelHub} --Middleware:DownloadSource={Source} --Logging:LogLevel:Default=Warning")
        { WorkingDirectory = AppContext.BaseDirectory, RedirectStandardOutput = true })!;
        _process.BeginOutputReadLine();
        Client = new GrpcClientService(new ConfigurationBuilder()
            .AddInMemoryCollection(new Dictionary<string, string?> { ["AppSettings:IntelGrpcUrl"] = Url }).Build());
        for (var deadline = DateTime.Now.AddSeconds(30); Client.GetSystemInfoAsync().Result == ""; Thread.Sleep(200))
        {
            if (DateTime.Now > deadline || _process.HasExited) throw new TimeoutException("middleware stand-in did not start");
        }
    }

    /// <summary>A localhost URL on a port nothing listens on.</summary>
    public static string FreeUrl()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var url = $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}";
        listener.Stop();
        return url;
    }

    public void Dispose()
    {
        Client.Dispose();
        _process.Kill(true);
        _process.WaitForExit();
        Directory.Delete(Dir, true);
    }
}

/// <summary>
/// The web API stand-in (Hugging Face / ModelScope model APIs, MCP marketplace) run as a process on a
/// free 127.0.0.1 port, answering once constructed.
/// </summary>
public sealed class ModelHubStub : IDisposable
{
    private readonly Process _process;
    public string Url { get; } = MiddlewareStub.FreeUrl();

    public ModelHubStub()
    {
        // HTTP/1.1: the test output's appsettings.json (the middleware stand-in's) asks for HTTP/2 only.
        _process = Process.Start(new ProcessStartInfo("dotnet", $"ModelHubApi.dll --urls {Url} --Kestrel:EndpointDefaults:Protocols=Http1 --Logging:LogLevel:Default=Warning")
        { WorkingDirectory = AppContext.BaseDirectory, RedirectStandardOutput = true })!;
        _process.BeginOutputReadLine();
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(2) };
        for (var deadline = DateTime.Now.AddSeconds(30); ; Thread.Sleep(200))
        {
            try { http.GetAsync(Url + "/api/models/none").Wait(); break; }
            catch (AggregateException) when (DateTime.Now < deadline && !_process.HasExited) { }
        }
    }

    public void Dispose()
    {
        _process.Kill(true);
        _process.WaitForExit();
    }
}
