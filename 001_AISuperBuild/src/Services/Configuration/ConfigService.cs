/*
 * Holds two configurations. The middleware's is fetched as JSON through IClient by
 * LoadConfigAsync. The app's local settings are read once when the service is built and written
 * back by SaveLocalConfigAsync. AppConfig and IsLoading notify listeners. LocalConfig stays the
 * same object for the service's life, so callers change it in place and then save it.
 */
using AISuperBuild.DTOs;
using AISuperBuild.Helpers;
using AISuperBuild.Services.ClientService;
using System.IO;
using System.Text.Json;

namespace AISuperBuild.Services.Configuration
{
    public class ConfigService : BaseService, IConfigService
    {
        /// <summary>
        /// One options instance is shared by every save, so the local file is always written
        /// indented.
        /// </summary>
        private static readonly JsonSerializerOptions _indented = new() { WriteIndented = true };
        private readonly IClient _client;
        private ConfigRoot? _appConfig;
        private bool _isLoading;

        public ConfigService(IClient client)
        {
            _client = client;
            LocalConfig = ReadLocalConfig();
        }

        public ConfigRoot? AppConfig
        {
            get => _appConfig;
            private set { _appConfig = value; OnPropertyChanged(); }
        }

        public bool IsLoading
        {
            get => _isLoading;
            private set => SetProperty(ref _isLoading, value);
        }

        public LocalAppConfig LocalConfig { get; }

        /// <summary>
        /// Reads the middleware's client config (JSON). Every load raises AppConfig, so listeners
        /// rebuild even when the middleware could not be reached (AppConfig null).
        /// </summary>
        public async Task LoadConfigAsync()
        {
            IsLoading = true;
            ConfigRoot? config = null;
            try
            {
                // An empty reply makes Deserialize throw and a literal null yields null; both end
                // with AppConfig null, as does an unreachable middleware.
                config = JsonSerializer.Deserialize<ConfigRoot>(await _client.GetConfigAsync(""));
            }
            catch (Exception ex)
            {
                LogHelper.LogDebug("[ConfigService] No readable config from the middleware: " + ex.Message);
            }
            // Set after the try, which catches every exception, so IsLoading always returns to
            // false.
            AppConfig = config;
            IsLoading = false;
        }

        public Task SaveLocalConfigAsync() =>
            File.WriteAllTextAsync(PathHelper.GetLocalConfigPath(), JsonSerializer.Serialize(LocalConfig, _indented));

        public Task<SuperBuilderWinService.ImportUserConfigResponse> ImportConfigAsync(string path) => _client.ImportConfigAsync(path);

        private static LocalAppConfig ReadLocalConfig()
        {
            try
            {
                var path = PathHelper.GetLocalConfigPath();
                if (File.Exists(path))
                {
                    // A file holding JSON null also falls back to the defaults.
                    return JsonSerializer.Deserialize<LocalAppConfig>(File.ReadAllText(path)) ?? new LocalAppConfig();
                }
            }
            catch (Exception ex)
            {
                LogHelper.LogDebug("[ConfigService] local_settings.json unreadable, defaults used: " + ex.Message);
            }
            return new LocalAppConfig();
        }
    }
}
