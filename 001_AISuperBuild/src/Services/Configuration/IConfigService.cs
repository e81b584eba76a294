using AISuperBuild.DTOs;
using System.ComponentModel;

namespace AISuperBuild.Services.Configuration
{
    /// <summary>
    /// The middleware's configuration (AppConfig) and the app's own local settings (LocalConfig).
    /// Raises PropertyChanged for AppConfig and IsLoading.
    /// </summary>
    public interface IConfigService : INotifyPropertyChanged
    {
        /// <summary>
        /// Null until loaded, or when the middleware gave no readable config.
        /// </summary>
        ConfigRoot? AppConfig { get; }

        bool IsLoading { get; }

        LocalAppConfig LocalConfig { get; }

        Task LoadConfigAsync();

        Task SaveLocalConfigAsync();

        Task<SuperBuilderWinService.ImportUserConfigResponse> ImportConfigAsync(string path);
    }
}
