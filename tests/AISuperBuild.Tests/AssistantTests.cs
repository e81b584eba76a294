/*
 * Tests the assistant editor page, the assistants service and the parameter profiles against the
 * settings files that SettingsService writes. Each test builds NewAssistantViewModel pages through
 * Page, and every page's Navigate writes into _navigated, so a test can check where a save went or
 * open the next page with the parameter that was passed. After SaveProfileCommand, the assertions
 * read the stored results back from the assistants JSON file, the current-assistant setting or
 * LoadParameterProfiles. Models are given by name on the selection properties, not picked from a
 * list.
 */
using AISuperBuild.Helpers;
using AISuperBuild.Models;
using AISuperBuild.Services.Assistants;
using AISuperBuild.Services.Configuration;
using AISuperBuild.Services.ModelService;
using AISuperBuild.ViewModels.Configuration;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json.Linq;
using Xunit;

namespace AISuperBuild.Tests;

/// <summary>
/// The assistant page, the assistants service and the parameter profiles, on the settings files in
/// a temp %APPDATA% (no middleware needed: models are chosen by name).
/// </summary>
[Collection("AppData")]
public class AssistantTests : AppDataTest
{
    private readonly SettingsService _settings;
    private readonly AIAssistantService _assistants;
    private readonly ModelService _models;
    /// <summary>
    /// Holds the last page type and parameter passed to any Navigate; a later navigation overwrites
    /// it.
    /// </summary>
    private (Type Page, object? Parameter) _navigated;

    public AssistantTests()
    {
        // All three services share this ConfigService, whose gRPC client is pointed at the URL
        // from MiddlewareStub.FreeUrl instead of a configured middleware address.
        var config = new ConfigService(new Services.ClientService.GrpcClientService(new ConfigurationBuilder()
            .AddInMemoryCollection(new Dictionary<string, string?> { ["AppSettings:IntelGrpcUrl"] = MiddlewareStub.FreeUrl() }).Build()));
        _settings = new SettingsService(config);
        _assistants = new AIAssistantService(_settings);
        _models = new ModelService(config, null!, new HuggingFaceTagService());
    }

    /// <summary>
    /// Makes a fresh page on each call and runs OnNavigatedTo as navigation would: a string such as
    /// "New Assistant" or "New Configuration" opens a blank form, while an AIAssistantItem or a
    /// profile parameter opens it for editing.
    /// </summary>
    private NewAssistantViewModel Page(object? parameter)
    {
        var page = new NewAssistantViewModel(_models, _assistants, _settings) { Navigate = (t, p) => _navigated = (t, p) };
        page.OnNavigatedTo(parameter);
        return page;
    }

    /// <summary>
    /// Reads the file from disk on every call, so assertions see what the last save wrote rather
    /// than any in-memory copy.
    /// </summary>
    private static JObject Assistants() => JObject.Parse(File.ReadAllText(PathHelper.GetAssistantsConfigPath()));

    [Fact]
    public async Task AssistantIsSavedRenamedAndDeletedWithTheMiddlewareKeys()
    {
        var page = Page("New Assistant");
        page.NewProfileName = "Helper";
        (page.LlmSelection, page.EmbeddingSelection, page.RerankerSelection) = ("llm-a", "emb-a", "rank-a");
        page.ChunkSizeValue = 300;
        page.SaveProfileCommand.Execute(null);
        var saved = (JObject)Assistants()["Helper"]!;
        Assert.Equal(300, (int)saved["chunk_size"]!);
        Assert.Equal("llm-a", (string?)saved["LlmSelection"]);
        Assert.Equal(typeof(AIAssistantListViewModel), _navigated.Page);

        // Renaming the current assistant keeps cur_assistant_mode.json in step.
        await _settings.UpdateCurAssistantConfigAsync("Helper");
        await _assistants.InitializeAsync();
        var edit = Page(Assert.Single(_assistants.GetAllAssistant()));
        Assert.Equal(("Edit Assistant", 300), (edit.Title, edit.ChunkSizeValue));
        edit.NewProfileName = "Renamed";
        edit.SaveProfileCommand.Execute(null);
        // After the rename, only the new key is left and the old key is removed.
        Assert.Equal(new[] { "Renamed" }, Assistants().Properties().Select(p => p.Name));
        Assert.Equal("Renamed", await _settings.GetCurAssistantConfigAsync());

        // The list's service: newest first; availability and delete written to the file.
        var all = await _settings.LoadAssistantJson();
        // Older is dated one day back, so the newest-first list puts Renamed ahead of it.
        all["Older"] = new AssistantProfile { LlmSelection = "llm-b", Date = DateTime.Now.AddDays(-1), IsAvailable = true };
        _settings.SaveAssistantProfiles(all);
        await _assistants.InitializeAsync();
        Assert.Equal(new[] { "Renamed", "Older" }, _assistants.GetAllAssistant().Select(a => a.Name));
        // The availability flag is written to the file, and LoadOrCreateAssistantProfilesAsync
        // then returns only the available Renamed.
        await _assistants.UpdateAssistantAvailability("Older", false);
        Assert.False((bool)Assistants()["Older"]!["IsAvailable"]!);
        Assert.Equal(new[] { "Renamed" }, (await _settings.LoadOrCreateAssistantProfilesAsync()).Keys);
        await _assistants.RemoveAssistant("Renamed");
        Assert.Equal("Older", Assert.Single(_assistants.GetAllAssistant()).Name);
        Assert.Equal(new[] { "Older" }, Assistants().Properties().Select(p => p.Name));
    }

    [Fact]
    public void ANameAnotherProfileHoldsIsRefused()
    {
        // The third save reuses the name Helper with llm-c; the checks below show it did not
        // overwrite the first Helper.
        foreach (var (name, llm) in new[] { ("Helper", "llm-a"), ("Other", "llm-b"), ("Helper", "llm-c") })
        {
            var page = Page("New Assistant");
            page.NewProfileName = name;
            (page.LlmSelection, page.EmbeddingSelection, page.RerankerSelection) = (llm, "emb-a", "rank-a");
            page.SaveProfileCommand.Execute(null);
        }
        // Renaming Other to Helper is refused: IsProfileNameInvalid is set, and both stored
        // entries keep their own models.
        var rename = Page(new AIAssistantItem { Name = "Other" });
        rename.NewProfileName = "Helper";
        rename.SaveProfileCommand.Execute(null);

        Assert.True(rename.IsProfileNameInvalid);
        Assert.Equal(("llm-a", "llm-b"), ((string?)Assistants()["Helper"]!["LlmSelection"], (string?)Assistants()["Other"]!["LlmSelection"]));
        Assert.Equal(new[] { "Other", "Helper" }, _assistants.GetAllAssistant().Select(a => a.Name));

        // Parameter profiles too.
        foreach (var tokens in new[] { 256, 512 })
        {
            var page = Page("New Configuration");
            (page.NewProfileName, page.MaxTokenValue) = ("Short", tokens);
            page.SaveProfileCommand.Execute(null);
        }
        Assert.Equal(256.0, _settings.LoadParameterProfiles()["Short"].MaxTokenValue);
    }

    [Fact]
    public void ParameterProfilesAreCreatedEditedLoadedIntoAnAssistantAndDeleted()
    {
        // The profile list uses the same _navigated, so its create and edit commands pass their
        // parameter on to Page.
        var profiles = new ParametersConfigViewModel(_settings) { Navigate = (t, p) => _navigated = (t, p) };
        profiles.CreateNewConfigurationCommand.Execute(null);
        var page = Page(_navigated.Parameter);
        Assert.Equal(("New Configuration", false), (page.Title, page.IsAssistantSettingsVisible));
        page.NewProfileName = "Short answers";
        page.MaxTokenValue = 256;
        page.KnowledgeBaseUsageSelectedMode = true;
        page.SaveProfileCommand.Execute(null);
        Assert.Equal(typeof(ParametersConfigViewModel), _navigated.Page);

        // Edit opens the stored values (not a blank form) and saves under the new name.
        profiles.OnNavigatedTo(null);
        // OnNavigatedTo reloads Profiles from the settings, so the profile that was just saved can
        // be found.
        profiles.EditCommand.Execute(profiles.Profiles.Single(p => p.Name == "Short answers"));
        var edit = Page(_navigated.Parameter);
        Assert.Equal(("Edit Configuration", 256, true), (edit.Title, edit.MaxTokenValue, edit.KnowledgeBaseUsageSelectedMode));
        edit.NewProfileName = "Brief";
        edit.SaveProfileCommand.Execute(null);
        Assert.Equal(new[] { "Brief" }, _settings.LoadParameterProfiles().Keys);

        // "Load from config" on an assistant page applies a profile's parameters.
        var assistant = Page("New Assistant");
        // Only one profile exists at this point (Brief, after the rename). Applying it closes the
        // dialog, copies its token limit and knowledge-base mode, and marks the page dirty.
        assistant.ShowLoadConfigDialogCommand.Execute(null);
        Assert.True(assistant.IsLoadConfigDialogVisible);
        assistant.LoadConfigVM.SelectedProfile = Assert.Single(assistant.LoadConfigVM.Profiles);
        assistant.LoadConfigVM.ApplyCommand.Execute(null);
        Assert.False(assistant.IsLoadConfigDialogVisible);
        Assert.Equal((256, true, true), (assistant.MaxTokenValue, assistant.KnowledgeBaseUsageSelectedMode, assistant.IsDirty));

        profiles.OnNavigatedTo(null);
        // DeleteCommand only opens a confirmation; the profile is removed when
        // DeleteCheckVM.DeleteCommand runs.
        profiles.DeleteCommand.Execute(profiles.Profiles.Single(p => p.Name == "Brief"));
        profiles.DeleteCheckVM.DeleteCommand.Execute(null);
        Assert.Empty(_settings.LoadParameterProfiles());
    }
}
