using AISuperBuild.Helpers;
using System.IO;

namespace AISuperBuild.Services.Configuration
{
    /// <summary>
    /// Keeps the active assistant's settings in active_assistant.json; the models and parameters
    /// themselves are sent to the middleware by the caller.
    /// </summary>
    public class ConfigUpdateService : IConfigUpdateService
    {
        public Task UpdateConfigurationAsync(string selectedAssistantJson)
        {
            Directory.CreateDirectory(PathHelper.GetAppFolderPath());
            return File.WriteAllTextAsync(Path.Combine(PathHelper.GetAppFolderPath(), "active_assistant.json"), selectedAssistantJson);
        }
    }
}
