namespace AISuperBuild.Services.Configuration
{
    /// <summary>
    /// Window state restored at start (kept in settings.json by SettingsService).
    /// </summary>
    public class UIPreferences
    {
        public bool IsMaximized { get; set; }
    }

    /// <summary>
    /// MCP page settings (kept in settings.json by SettingsService).
    /// </summary>
    public class McpSettings
    {
        public bool ShowMCPMarketplaceReminder { get; set; } = true;
    }
}
