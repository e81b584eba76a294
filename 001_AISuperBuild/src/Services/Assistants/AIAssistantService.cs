/*
 * Keeps an in-memory list of assistants built from the profiles that SettingsService loads, and
 * writes removals and availability changes back through SettingsService. InitializeAsync must run
 * first: it clears the list, reads the config, converts each profile to an AIAssistantItem and
 * sorts the list newest first. GetAllAssistant hands out the live list itself, and AddAssistant
 * only prepends in memory without saving. Removal and update reload the stored profiles before
 * editing them, so the file is rewritten from its current stored contents rather than from the
 * list.
 */
using AISuperBuild.Models;
using AISuperBuild.Services.Configuration;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace AISuperBuild.Services.Assistants
{
    public class AIAssistantService : IAIAssistantService
    {
        private readonly SettingsService _settingsService;
        private List<AIAssistantItem> _assistantsList = new List<AIAssistantItem>();

        public AIAssistantService(SettingsService settingsService)
        {
            _settingsService = settingsService;
        }

        public async Task<Task> InitializeAsync()
        {
            // Clearing first makes repeated calls rebuild the list instead of appending
            // duplicates.
            _assistantsList.Clear();

            // 读取配置文件
            await _settingsService.ReadConfigAsync();

            // 加载数字助手
            var loadedAssistants = await _settingsService.LoadAssistantJson();
            foreach (var kvp in loadedAssistants)
            {
                var assistant = kvp.Value;
                // The dictionary key becomes the display name, and a missing model selection shows
                // as "N/A".
                _assistantsList.Add(new AIAssistantItem
                {
                    Name = kvp.Key,
                    LLM = assistant.LlmSelection ?? "N/A",
                    Embedding = assistant.EmbeddingSelection ?? "N/A",
                    Reranker = assistant.RerankerSelection ?? "N/A",
                    Date = assistant.Date,
                    IsAvailable = assistant.IsAvailable
                });
            }

            // 按日期降序排序
            _assistantsList = _assistantsList.OrderByDescending(a => a.Date).ToList();

            return Task.CompletedTask;
        }

        public List<AIAssistantItem> GetAllAssistant()
        {
            return _assistantsList;
        }

        public void AddAssistant(AIAssistantItem assistant)
        {
            // Index 0 keeps the newest-first order; nothing is written to settings here.
            _assistantsList.Insert(0, assistant);
        }

        public async Task RemoveAssistant(string assistantName)
        {
            var assistant = _assistantsList.FirstOrDefault(a => a.Name == assistantName);
            if (assistant != null)
            {
                _assistantsList.Remove(assistant);
            }

            // 从配置文件中删除
            var loadedAssistants = await _settingsService.LoadAssistantJson();
            if (loadedAssistants.ContainsKey(assistantName))
            {
                loadedAssistants.Remove(assistantName);
            }
            // Saves even when the name was not stored, writing the reloaded profiles back
            // unchanged.
            _settingsService.SaveAssistantProfiles(loadedAssistants);
        }

        public async Task UpdateAssistantAvailability(string assistantName, bool isAvailable)
        {
            var assistant = _assistantsList.FirstOrDefault(a => a.Name == assistantName);
            if (assistant != null)
            {
                assistant.IsAvailable = isAvailable;
            }

            // 更新配置文件中的状态
            var loadedAssistants = await _settingsService.LoadAssistantJson();
            if (loadedAssistants.ContainsKey(assistantName))
            {
                loadedAssistants[assistantName].IsAvailable = isAvailable;
                // Unlike removal, the save happens only when the stored profiles contain the name;
                // the in-memory item is updated either way.
                _settingsService.SaveAssistantProfiles(loadedAssistants);
            }
        }
    }
}
