/*
 * AppDataCollection and AppDataTest keep the settings files out of the real profile. Each test
 * instance sets XDG_CONFIG_HOME to a new temp folder, and Dispose restores the old value and
 * deletes the folder. CoreTests uses OfflineConfig, a ConfigService whose gRPC client targets a
 * port with no listener, to check how assistant profiles, the current assistant, the local config
 * and the UI preferences are written and read back without a middleware. A MiddlewareStub covers
 * loading the config and naming the first assistant. Further tests cover lookups by localization
 * key and how ConfigurationMainViewModel creates and disposes pages.
 */
using System.Globalization;
using AISuperBuild.Helpers;
using AISuperBuild.Localization;
using AISuperBuild.Models;
using AISuperBuild.Services.Configuration;
using AISuperBuild.Services.UI;
using AISuperBuild.ViewModels;
using AISuperBuild.ViewModels.Configuration;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Xunit;

namespace AISuperBuild.Tests;

/// <summary>
/// Tests that write the app's settings files: %APPDATA% (XDG_CONFIG_HOME on Linux) points at a
/// temp folder while they run, so they share one collection and never run in parallel.
/// </summary>
[CollectionDefinition("AppData", DisableParallelization = true)]
public class AppDataCollection { }

/// <summary>%APPDATA% points at a fresh temp folder while each test runs.</summary>
public abstract class AppDataTest : IDisposable
{
    protected readonly string _home = Directory.CreateTempSubdirectory("aisb-home").FullName;
    /// <summary>
    /// Read before the constructor overwrites it. The value is null when the variable was unset,
    /// and setting null in Dispose removes the variable again.
    /// </summary>
    private readonly string? _oldHome = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");

    protected AppDataTest() => Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _home);

    public virtual void Dispose()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _oldHome);
        // The recursive delete also removes every settings file the test wrote.
        Directory.Delete(_home, true);
    }
}

[Collection("AppData")]
public class CoreTests : AppDataTest
{

    /// <summary>A client for a port nothing listens on: the middleware is unreachable.</summary>
    private static ConfigService OfflineConfig() => new(new Services.ClientService.GrpcClientService(new ConfigurationBuilder()
        .AddInMemoryCollection(new Dictionary<string, string?> { ["AppSettings:IntelGrpcUrl"] = MiddlewareStub.FreeUrl() }).Build()));

    [Fact]
    public async Task AssistantProfilesAreStoredWithTheMiddlewareParameterNames()
    {
        // Confirms that PathHelper resolves the app folder under _home, so that the files below
        // really land in the temp folder.
        Assert.StartsWith(_home, PathHelper.GetAppFolderPath());
        var settings = new SettingsService(OfflineConfig());

        // No file and no middleware: one available assistant "Default" with the built-in models.
        var created = await settings.LoadOrCreateAssistantProfilesAsync();
        // Assert.Single with a predicate requires exactly one profile keyed "Default" and returns
        // it.
        Assert.Equal("Qwen3-8B-int4-ov", Assert.Single(created, p => p.Key == "Default").Value.LlmSelection);

        var profiles = await settings.LoadAssistantJson();
        // "Mine" is saved with IsAvailable false, so the picker list at the end of the test leaves
        // it out.
        profiles["Mine"] = new AssistantProfile { ChunkSizeValue = 300, ChunkStrategySelectedMode = true, MaxNumReferencesValue = 4, LlmSelection = "llm-x", IsAvailable = false };
        settings.SaveAssistantProfiles(profiles);

        // Reads the raw file to see the stored key names: ChunkSizeValue is stored as chunk_size,
        // ChunkStrategySelectedMode as use_semantic_splitter and MaxNumReferencesValue as
        // display_references.
        var mine = (JObject)JObject.Parse(File.ReadAllText(PathHelper.GetAssistantsConfigPath()))["Mine"]!;
        Assert.Equal(300, (int)mine["chunk_size"]!);
        Assert.True((bool)mine["use_semantic_splitter"]!);
        Assert.Equal(4, (int)mine["display_references"]!);
        // Every key but the model selections, Date and IsAvailable is a parameter the middleware knows.
        var parameters = new ParameterManager();
        var modelKeys = new[] { "LlmSelection", "EmbeddingSelection", "RerankerSelection", "Date", "IsAvailable" };
        // SetFieldValue returns true only for a name that ParameterManager knows. The key name is
        // passed as the failure message, so a failure names the unknown key.
        Assert.All(mine.Properties().Where(p => !modelKeys.Contains(p.Name)), p => Assert.True(parameters.SetFieldValue(p.Name, 0), p.Name));
        // The excluded keys count as 5, so the file must hold 23 keys in all. Adding a property to
        // the stored profile changes this count.
        Assert.Equal(18, mine.Properties().Count() - modelKeys.Length);

        // A new SettingsService over a new config has no state in memory, so these values come
        // from the file on disk.
        var reread = await new SettingsService(OfflineConfig()).LoadAssistantJson();
        Assert.Equal(300, reread["Mine"].ChunkSizeValue);
        Assert.Equal("llm-x", reread["Mine"].LlmSelection);
        // Unavailable assistants are left out of the picker's list.
        Assert.Equal(new[] { "Default" }, (await settings.LoadOrCreateAssistantProfilesAsync()).Keys);
    }

    [Fact]
    public async Task CurrentAssistantLocalConfigAndPreferencesAreReadBack()
    {
        var settings = new SettingsService(OfflineConfig());
        // With no file, the current assistant reads as an empty string, and the call creates the
        // file, as the next assertion checks.
        Assert.Equal("", await settings.GetCurAssistantConfigAsync());
        Assert.True(File.Exists(PathHelper.GetCurrentAssistantModeConfigPath()));
        await settings.UpdateCurAssistantConfigAsync("Mine");
        // The name is stored under the JSON key "cur_assistant".
        Assert.Equal("Mine", (string?)JObject.Parse(File.ReadAllText(PathHelper.GetCurrentAssistantModeConfigPath()))["cur_assistant"]);

        settings.McpSettings.ShowMCPMarketplaceReminder = false;
        settings.SaveSettings();
        // The main window saves its state on closing; the next start restores it.
        new MainViewModel(null!, settings).SaveUIPreferences(new UIPreferences { IsMaximized = true });

        var config = OfflineConfig();
        config.LocalConfig.OpenAiModel = "gpt-x";
        config.LocalConfig.LastApiType = "Azure";
        // Written to disk so that a fresh OfflineConfig() can read it back through LocalConfig, as
        // the last assertions do.
        await config.SaveLocalConfigAsync();

        // New services over the same folder play the part of an app restart; each value checked
        // below must come from disk.
        var restarted = new SettingsService(OfflineConfig());
        Assert.Equal("Mine", await restarted.GetCurAssistantConfigAsync());
        Assert.True(new MainViewModel(null!, restarted).UIPreferences.IsMaximized);
        Assert.False(restarted.McpSettings.ShowMCPMarketplaceReminder);
        var local = OfflineConfig().LocalConfig;
        Assert.Equal(("gpt-x", "Azure"), (local.OpenAiModel, local.LastApiType));
    }

    [Fact]
    public async Task ConfigComesFromTheMiddlewareAndNamesTheFirstAssistant()
    {
        // The stub is created with a chat model, an embedding model and a reranker model, in that
        // order.
        using var middleware = new MiddlewareStub("Phi-chat-int4", "bge-small-embed", "bge-reranker-small");
        var config = new ConfigService(middleware.Client);
        var changed = new List<string?>();
        config.PropertyChanged += (_, e) => changed.Add(e.PropertyName);

        await config.LoadConfigAsync();

        Assert.Equal(middleware.ModelHub, config.AppConfig!.LocalModelHub);
        Assert.Equal(new[] { "bge-reranker-small", "bge-small-embed", "Phi-chat-int4" }, config.AppConfig.ActiveAssistant.AllModels!.Select(m => m.FullName));
        Assert.Contains("chat_model", config.AppConfig.ActiveAssistant.Models.Select(m => m.ModelType));
        // LoadConfigAsync raises PropertyChanged for AppConfig, and IsLoading is false again once
        // the call returns.
        Assert.Contains(nameof(IConfigService.AppConfig), changed);
        Assert.False(config.IsLoading);

        // The first assistant is named after the middleware's active chat model and uses its models.
        var created = await new SettingsService(config).LoadOrCreateAssistantProfilesAsync();
        // The profile key is the name of the stub's chat model, and its three selections are the
        // stub's three models.
        var profile = Assert.Single(created, p => p.Key == "Phi-chat-int4").Value;
        Assert.Equal(("Phi-chat-int4", "bge-small-embed", "bge-reranker-small"), (profile.LlmSelection, profile.EmbeddingSelection, profile.RerankerSelection));

        // The config-info page shows that config and its model list, and saves what it shows.
        var saved = Path.Combine(_home, "config.json");
        // SaveTo sends the page's save to the fixed path under _home, so the written text can be
        // compared with ConfigText.
        using var page = new ConfigInfoViewModel(config, new SaveTo(saved));
        Assert.Equal(3, page.AllModels.Count);
        page.SaveConfigCommand.Execute(null);
        Assert.Equal(page.ConfigText, File.ReadAllText(saved));
        Assert.Equal(middleware.ModelHub, (string)JObject.Parse(page.ConfigText)["local_model_hub"]!);
    }

    /// <summary>
    /// Implements IFileDialogService without any UI. Save requests use the path given to the
    /// constructor, SaveFile writes the content there, and the open dialogs return null.
    /// </summary>
    private sealed class SaveTo(string path) : IFileDialogService
    {
        public void SaveFile(string title, string defaultFileName, string content) => File.WriteAllText(path, content);
        public string? GetSaveFilePath(string title, string defaultFileName, string filter) => path;
        public string? OpenFileDialog(string title, string filter) => null;
        public string? OpenFolderDialog(string title) => null;
        public string? FileDialog_ImportUserConfig(string title, string filter) => null;
    }

    [Fact]
    public void LocalizedStringsAreFoundByKey()
    {
        // LocalizationManager.Instance is shared, so the culture is saved here and put back on the
        // last line for the tests that follow.
        var loc = LocalizationManager.Instance;
        var culture = loc.CurrentCulture;
        Assert.Equal("About", loc["SideBar_About"]);
        loc.CurrentCulture = new CultureInfo("zh-TW");
        Assert.Equal("外观", loc["SettingPanelView_Appearance"]);
        // Under zh-TW, the key Status_Ready still yields the English text.
        Assert.Equal("Ready", loc["Status_Ready"]);
        loc.CurrentCulture = culture;
    }

    /// <summary>
    /// A minimal page that records the parameter it was opened with and whether it was disposed.
    /// Navigate starts as null! and works only once the shell has assigned it, which the call from
    /// the page in the test relies on.
    /// </summary>
    public sealed class Page(IConfigService config) : INavigationAware, INavigationEvents, IDisposable
    {
        public IConfigService Config { get; } = config;
        public Action<Type, object?> Navigate { get; set; } = null!;
        public object? Parameter { get; private set; }
        public bool Disposed { get; private set; }
        public void OnNavigatedTo(object? parameter) => Parameter = parameter;
        public void Dispose() => Disposed = true;
    }

    [Fact]
    public void ConfigurationPagesAreCreatedPerNavigationAndDisposedWhenLeft()
    {
        // A real DI container; the shell resolves its pages through it, and the pages receive the
        // registered IConfigService.
        var services = new ServiceCollection()
            .AddSingleton<IConfigService>(OfflineConfig())
            .AddSingleton<IFileDialogService, FileDialogService>()
            .AddSingleton<NavigationViewModel>()
            .AddSingleton<ConfigurationMainViewModel>()
            .BuildServiceProvider();
        var shell = services.GetRequiredService<ConfigurationMainViewModel>();
        // The shell opens on ConfigInfoViewModel as soon as it is constructed.
        Assert.IsType<ConfigInfoViewModel>(shell.CurrentPageViewModel);
        var menuEntry = shell.SelectedNavigationItem;

        shell.Navigate(typeof(Page), "first");
        var page = Assert.IsType<Page>(shell.CurrentPageViewModel);
        Assert.Equal("first", page.Parameter);
        Assert.Same(services.GetRequiredService<IConfigService>(), page.Config);

        // Navigates through the delegate the shell gave the page, not through the shell itself.
        page.Navigate(typeof(Page), "second");
        var next = Assert.IsType<Page>(shell.CurrentPageViewModel);
        // Each navigation creates a new instance, and the page that was left has been disposed.
        Assert.NotSame(page, next);
        Assert.True(page.Disposed);
        Assert.Equal("second", next.Parameter);
        // Navigating to Page leaves the selected navigation item as it was.
        Assert.Same(menuEntry, shell.SelectedNavigationItem);
    }
}
