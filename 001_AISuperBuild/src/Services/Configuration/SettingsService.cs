using AISuperBuild.Helpers;
using AISuperBuild.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.IO;

namespace AISuperBuild.Services.Configuration
{
    /// <summary>
    /// The app's settings files under PathHelper's folder: assistants.json (profiles keyed by name),
    /// cur_assistant_mode.json (the current assistant), parameter_profiles.json, and settings.json
    /// (MCP settings and UI preferences).
    /// </summary>
    public class SettingsService
    {
        private readonly IConfigService _configService;

        private static string SettingsPath => Path.Combine(PathHelper.GetAppFolderPath(), "settings.json");
        private static string ParameterProfilesPath => Path.Combine(PathHelper.GetAppFolderPath(), "parameter_profiles.json");

        public SettingsService(IConfigService configService)
        {
            _configService = configService;
            var settings = ReadJson<JObject>(SettingsPath);
            McpSettings = settings?["McpSettings"]?.ToObject<McpSettings>() ?? new McpSettings();
            UIPreferences = settings?["UIPreferences"]?.ToObject<UIPreferences>() ?? new UIPreferences();
        }

        /// <summary>
        /// Short name of the middleware's active chat model (set by ReadConfigAsync); names the
        /// assistant created when there is no assistants.json. "Default" until known.
        /// </summary>
        public string llmModelShortName { get; private set; } = "Default";

        public McpSettings McpSettings { get; }

        public UIPreferences UIPreferences { get; set; }

        public void SaveSettings() => WriteJson(SettingsPath, new { McpSettings, UIPreferences });

        /// <summary>
        /// 读取配置文件: the middleware's config (loaded once if not yet there) gives llmModelShortName.
        /// </summary>
        public async Task ReadConfigAsync()
        {
            if (_configService.AppConfig == null)
            {
                await _configService.LoadConfigAsync();
            }
            var shortName = ActiveModel("chat_model")?.ShortName;
            if (!string.IsNullOrEmpty(shortName))
            {
                llmModelShortName = shortName;
            }
        }

        /// <summary>
        /// Reads assistants.json at once (no I/O is awaited, so callers may use the result right
        /// after starting it); a missing or blank file gives an empty dictionary.
        /// </summary>
        public Task<Dictionary<string, AssistantProfile>> LoadAssistantJson() =>
            Task.FromResult(ReadJson<Dictionary<string, AssistantProfile>>(PathHelper.GetAssistantsConfigPath()) ?? new Dictionary<string, AssistantProfile>());

        /// <summary>
        /// The available assistants. Without assistants.json one is created first, named
        /// llmModelShortName, with the middleware's active models (or the built-in ones) and default
        /// parameters.
        /// </summary>
        public async Task<Dictionary<string, AssistantProfile>> LoadOrCreateAssistantProfilesAsync()
        {
            if (!File.Exists(PathHelper.GetAssistantsConfigPath()))
            {
                await ReadConfigAsync();
                SaveAssistantProfiles(new Dictionary<string, AssistantProfile>
                {
                    [llmModelShortName] = new AssistantProfile
                    {
                        LlmSelection = ActiveModel("chat_model")?.FullName ?? "Qwen3-8B-int4-ov",
                        EmbeddingSelection = ActiveModel("embedding_model")?.FullName ?? "bge-base-en-v1.5-int8-ov",
                        RerankerSelection = ActiveModel("ranker_model")?.FullName ?? "bge-reranker-base-int8-ov",
                        Date = DateTime.UtcNow,
                        IsAvailable = true
                    }
                });
            }
            var profiles = await LoadAssistantJson();
            return profiles.Where(p => p.Value.IsAvailable).ToDictionary(p => p.Key, p => p.Value);
        }

        public void SaveAssistantProfiles(Dictionary<string, AssistantProfile> profiles) =>
            WriteJson(PathHelper.GetAssistantsConfigPath(), profiles);

        /// <summary>
        /// The current assistant's name, "" when none was saved; a missing file is created empty,
        /// since the assistant picker only rewrites an existing one.
        /// </summary>
        public async Task<string> GetCurAssistantConfigAsync()
        {
            var json = ReadJson<JObject>(PathHelper.GetCurrentAssistantModeConfigPath());
            if (json == null)
            {
                await UpdateCurAssistantConfigAsync(string.Empty);
            }
            return json?.Value<string>("cur_assistant") ?? string.Empty;
        }

        public Task UpdateCurAssistantConfigAsync(string name)
        {
            WriteJson(PathHelper.GetCurrentAssistantModeConfigPath(), new JObject { ["cur_assistant"] = name });
            return Task.CompletedTask;
        }

        public Dictionary<string, ParameterProfile> LoadParameterProfiles() =>
            ReadJson<Dictionary<string, ParameterProfile>>(ParameterProfilesPath) ?? new Dictionary<string, ParameterProfile>();

        public void SaveParameterProfiles(Dictionary<string, ParameterProfile> profiles) => WriteJson(ParameterProfilesPath, profiles);

        private DTOs.AIModelInfo? ActiveModel(string modelType) =>
            _configService.AppConfig?.ActiveAssistant?.Models?.FirstOrDefault(m => m.ModelType == modelType);

        /// <summary>
        /// Null for a missing or blank file; a malformed one throws rather than being overwritten later.
        /// </summary>
        private static T? ReadJson<T>(string path) where T : class =>
            File.Exists(path) ? JsonConvert.DeserializeObject<T>(File.ReadAllText(path)) : null;

        private static void WriteJson(string path, object value)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, JsonConvert.SerializeObject(value, Formatting.Indented));
        }
    }
}
