/*
 * Keeps the same in-memory assistant list and SettingsService write-back as AIAssistantService,
 * with one difference at start-up: InitializeAsync loads the assistant profiles directly, without
 * first reading the general config. It also holds a helper that builds a single "Default" profile
 * with fixed model names and passes it to SaveAssistantProfiles. GetAllAssistant returns the live
 * field, so callers see later adds, removals and availability changes. Removal and availability
 * updates reload the stored profiles, edit that copy and save it.
 */
using AISuperBuild.Models;
using AISuperBuild.Services.Configuration;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace AISuperBuild.Services.Assistants
{
    public class TestAIAssistantService : IAIAssistantService
    {
        private readonly SettingsService _settingsService;
        private List<AIAssistantItem> _assistantsList = new List<AIAssistantItem>();

        public TestAIAssistantService(SettingsService settingsService)
        {
            _settingsService = settingsService;
        }

        public async Task<Task> InitializeAsync()
        {
            // Clearing first lets a second call rebuild the list instead of appending duplicates.
            _assistantsList.Clear();

            // 直接使用 SettingsService 加载数字助手
            var loadedAssistants = await _settingsService.LoadAssistantJson();

            // 添加其他数字助手
            foreach (var kvp in loadedAssistants)
            {
                var assistant = kvp.Value;
                // The profile key is used as Name, and an absent model selection becomes "N/A".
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

            // The result is an already completed Task, so awaiting InitializeAsync finishes the
            // load and yields that Task as its value.
            return Task.CompletedTask;
        }

        /// <summary>
        /// Builds one profile keyed "Default" with fixed model names and a fixed timestamp;
        /// IsAvailable is not set here.
        /// </summary>
        private void CreateAndSaveDefaultProfiles()
        {
            // Create a default assistant dictionary
            var defaultProfiles = new Dictionary<string, AssistantProfile>
            {
                ["Default"] = new AssistantProfile
                {
                    LlmSelection = "LLM_01",
                    EmbeddingSelection = "Embedding_01",
                    RerankerSelection = "Reranker_01",
                    Date = new DateTime(2025, 9, 21, 22, 39, 37)
                }
            };

            // Save to the file using the correct service method
            _settingsService.SaveAssistantProfiles(defaultProfiles);
        }

        public List<AIAssistantItem> GetAllAssistant()
        {
            return _assistantsList;
        }

        public void AddAssistant(AIAssistantItem assistant)
        {
            // Inserts at index 0 to match the newest-first order; nothing is persisted.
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
            // Saves even when the name was absent, writing the reloaded profiles back as they were
            // loaded.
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
                // Writes only when the stored profiles contain the name, while the in-memory item
                // above is updated regardless.
                _settingsService.SaveAssistantProfiles(loadedAssistants);
            }
        }
    }
}
