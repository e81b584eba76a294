/*
 * Defines the calls the app makes to the middleware: chat and sessions, knowledge-base files,
 * models, configuration, and MCP servers and agents. Most calls hand back the generated
 * SuperBuilderWinService response types (aliased SBW), so callers read their status fields
 * themselves; a few return plain strings, lists or bools. ConfigService, for example, parses
 * GetConfigAsync's string as JSON and treats any failure as no config.
 */
using AISuperBuild.Models;
using AISuperBuild.Models.Session;
using SBW = SuperBuilderWinService;

namespace AISuperBuild.Services.ClientService
{
    /// <summary>
    /// The middleware client as its callers see it; GrpcClientService is the implementation.
    /// </summary>
    public interface IClient
    {
        Task<List<ChatSession>> GetChatHistoryAsync();
        /// <summary>
        /// The answer arrives as a stream of ChatResponse messages that the caller reads with await
        /// foreach; the token ends that reading, while StopChatAsync is a separate call that takes
        /// neither a session nor a token.
        /// </summary>
        IAsyncEnumerable<SBW.ChatResponse> CallChatAsync(string name, string prompt, IEnumerable<ChatMessage> conversationHistory,
            int sessionId, string queryType, string attachedFiles, CancellationToken cancellationToken);
        Task<string> SayHelloAsync(string name);
        Task<SBW.SetParametersResponse> SetParametersAsync(string jsonForGrpc);
        Task StopChatAsync();
        Task<List<RAGFileItem>> GetFileListAsync();
        Task RemoveFilesAsync(List<string> filesToRemove);
        Task AddFilesAsync(List<string> filePaths, Action<string>? onProgress, string? uploadType = null);
        Task<SBW.SetModelsResponse> SetModelsAsync(string llm, string embedder, string ranker);
        Task<bool> LoadModelsAsync();
        Task<string> UnLoadModelsAsync();
        /// <summary>
        /// ConfigService passes the empty-string default and deserializes the returned text as JSON
        /// itself.
        /// </summary>
        Task<string> GetConfigAsync(string assistant = "");
        Task<string> GetSystemInfoAsync();
        Task<string> CheckPyllmStatusAsync();
        Task<SBW.ExportUserConfigResponse> ExportConfigAsync(string assistantName, string exportPath);
        Task<SBW.ImportUserConfigResponse> ImportConfigAsync(string importPath);
        Task RemoveSessionAsync(int sessionId);
        Task DownloadFileAsync(string fileUrl, string localPath, IProgress<SBW.DownloadFilesResponse> progress, string? tokenId = null);
        /// <summary>
        /// The two overloads differ in input: one builds the call from an assistant name and a
        /// models JSON string, the other passes a request the caller has already built.
        /// </summary>
        Task<SBW.SetActiveAssistantResponse> SetActiveAssistantAsync(string assistant, string modelsJson);
        Task<SBW.SetActiveAssistantResponse> SetActiveAssistantAsync(SBW.SetActiveAssistantRequest request);
        Task<SBW.SetSessionNameResponse> SetSessionNameAsync(int sessionId, string newName);
        /// <summary>
        /// The flag is nullable and defaults to true, so a caller that omits it sends true.
        /// </summary>
        Task RemoveModelAsync(string modelName, bool? isIncompatibleModelRemoval = true);
        Task<SBW.UploadModelResponse> UploadModelAsync(string sourceDir, string modelName, string modelType, bool moveDirectory, string downloadLink = "");
        Task<SBW.ConvertModelResponse> ConvertModelAsync(string modelPath, string? parameters);
        Task<SBW.GetMCPServersResponse> GetMCPServersAsync();
        Task<SBW.RemoveMCPServerResponse> RemoveMCPServerAsync(string name);
        /// <summary>
        /// Servers are added and edited from the app's own MCPServerItem, while the agent calls
        /// below take the generated request types directly.
        /// </summary>
        Task<SBW.EditMCPServerResponse> EditMCPServerAsync(MCPServerItem item);
        Task<SBW.AddMCPServerResponse> AddMCPServerAsync(MCPServerItem item);
        Task<SBW.GetMCPAgentsResponse> GetMCPAgentsAsync();
        Task<SBW.AddMCPAgentResponse> AddMCPAgentAsync(SBW.AddMCPAgentRequest request);
        Task<SBW.EditMCPAgentResponse> EditMCPAgentAsync(SBW.EditMCPAgentRequest request);
        Task<SBW.RemoveMCPAgentResponse> RemoveMCPAgentAsync(SBW.RemoveMCPAgentRequest request);
        Task<SBW.StartMCPAgentResponse> StartMCPAgentAsync(string agentName);
        Task<SBW.StopMCPAgentResponse> StopMCPAgentAsync(string agentName);
        Task<SBW.GetActiveMCPServersResponse> GetActiveMCPServersAsync();
        Task<SBW.GetActiveMCPAgentsResponse> GetActiveMCPAgentsAsync();
    }
}
