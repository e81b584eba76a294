using AISuperBuild.Models;

namespace AISuperBuild.Services.Assistants
{
    /// <summary>
    /// The assistants of assistants.json, kept in memory newest first.
    /// </summary>
    public interface IAIAssistantService
    {
        /// <summary>
        /// Reloads the list from the settings file (the inner task is already complete).
        /// </summary>
        Task<Task> InitializeAsync();
        List<AIAssistantItem> GetAllAssistant();
        void AddAssistant(AIAssistantItem assistant);
        Task RemoveAssistant(string assistantName);
        Task UpdateAssistantAvailability(string assistantName, bool isAvailable);
    }
}
