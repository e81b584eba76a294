namespace AISuperBuild.Services.Configuration
{
    public interface IConfigUpdateService
    {
        /// <summary>
        /// Saves the settings of the assistant being switched to (its assistants.json entry).
        /// </summary>
        Task UpdateConfigurationAsync(string selectedAssistantJson);
    }
}
