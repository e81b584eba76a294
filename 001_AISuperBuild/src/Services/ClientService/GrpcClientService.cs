/*
 * Wraps one gRPC channel and its generated client, both created in the constructor from
 * configuration, and exposes each backend RPC as an async method. Most methods first call
 * EnsureConnected, then build a request message, make a single call and return the reply or map it
 * into app models. Chat, file upload and download are server-streaming calls that run until the
 * service ends the stream. Some payloads travel as JSON strings: chat history and the file list
 * are parsed here, and the file lists for add and remove are serialized here. DisposeAsync sends a
 * disconnect notice, disposes the channel and clears both fields, after which guarded methods
 * throw. Failure handling differs by method: some rethrow, some wrap RpcException, and some return
 * fallback values.
 */
using AISuperBuild.DTOs;
using AISuperBuild.Helpers;
using AISuperBuild.Models;
using AISuperBuild.Models.Session;
using Grpc.Core;
using Grpc.Net.Client;
using Microsoft.Extensions.Configuration;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace AISuperBuild.Services.ClientService
{
    /// <summary>
    /// Used through IClient and disposed like any IDisposable or IAsyncDisposable. Only
    /// DisposeAsync writes the two fields after construction. The synchronous Dispose blocks on
    /// DisposeAsync.
    /// </summary>
    public class GrpcClientService : IClient, IDisposable, IAsyncDisposable
    {
        /// <summary>
        /// Non-null from construction until DisposeAsync runs. Methods dereference it with the
        /// null-forgiving operator once EnsureConnected has passed.
        /// </summary>
        private SuperBuilderWinService.SuperBuilder.SuperBuilderClient? _client;
        /// <summary>
        /// Owned by this instance and disposed only in DisposeAsync. Every RPC made through _client
        /// runs on this channel.
        /// </summary>
        private GrpcChannel? _channel;

        public GrpcClientService(IConfiguration configuration)
        {
            try
            {
                // The fallback applies only when the key is absent, because ?? replaces null only.
                // A key that is present but empty keeps its empty value and is handed to
                // ForAddress unchanged.
                string endpoint = configuration.GetValue<string>("AppSettings:IntelGrpcUrl") ?? "http://localhost:5006";
                
                // ForAddress does not open a connection, so an unreachable service shows up as an
                // RpcException on the first call rather than here.
                _channel = GrpcChannel.ForAddress(endpoint);
                _client = new SuperBuilderWinService.SuperBuilder.SuperBuilderClient(_channel);
            }
            catch (Exception ex)
            {
                // The exception is logged and rethrown, so construction fails and no instance
                // without a channel is ever handed out.
                System.Console.WriteLine("Initiate gRPC channel failed: " + ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Tests only that the client reference exists, not that the service can be reached.
        /// Because only DisposeAsync nulls the field, this check in effect guards against use after
        /// disposal.
        /// </summary>
        private void EnsureConnected()
        {
            if (_client == null)
            {
                throw new InvalidOperationException("gRPC channel disconnct");
            }
        }

        /// <summary>
        /// The reply carries a JSON array of sessions as a string. Each session is mapped to a
        /// ChatSession with its messages in the order the service sent them.
        /// </summary>
        public async Task<List<ChatSession>> GetChatHistoryAsync()
        {
            EnsureConnected();
            
            var request = new SuperBuilderWinService.GetChatHistoryRequest();
            var response = await _client!.GetChatHistoryAsync(request);
            
            // An empty payload means there is no history, so the method returns an empty list
            // instead of parsing.
            if (string.IsNullOrEmpty(response.Data))
            {
                return new List<ChatSession>();
            }

            var jsonOptions = new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true
            };

            // Property names are matched case-insensitively. A JSON literal null gives a null list
            // and is handled below. Malformed JSON throws JsonException, which is not caught here
            // and reaches the caller.
            var sessionDtos = JsonSerializer.Deserialize<List<ChatHistorySessionDto>>(response.Data, jsonOptions);
            if (sessionDtos == null)
            {
                return new List<ChatSession>();
            }

            return sessionDtos.Select(dto =>
            {
                // The session keeps the service's Id and Name, and the DTO's Date becomes the
                // Timestamp.
                var session = new ChatSession(dto.Id, dto.Name) { Timestamp = dto.Date };

                foreach (var msgDto in dto.Messages)
                {
                    // The sender is compared with "user" ignoring case, so "User" maps to "user".
                    // Any other sender, such as "bot", becomes "assistant".
                    var chatMsg = new ChatMessage
                    {
                        QueryType = msgDto.QueryType,
                        Content = msgDto.Text,
                        Role = msgDto.Sender.Equals("user", System.StringComparison.OrdinalIgnoreCase) ? "user" : "assistant",
                        Timestamp = msgDto.Timestamp
                    };

                    // The attached file list is itself a JSON string nested in the message. When
                    // it is empty or the literal text "null", the step is skipped and
                    // AttachedFiles keeps whatever ChatMessage gives it.
                    if (!string.IsNullOrEmpty(msgDto.AttachedFilesJson) && msgDto.AttachedFilesJson != "null")
                    {
                        try
                        {
                            // A malformed list does not fail the whole history. The catch below
                            // gives that one message an empty file list instead.
                            var files = JsonSerializer.Deserialize<List<string>>(msgDto.AttachedFilesJson);
                            chatMsg.AttachedFiles = files ?? new List<string>();
                        }
                        catch (JsonException)
                        {
                            chatMsg.AttachedFiles = new List<string>();
                        }
                    }

                    session.Messages.Add(chatMsg);
                }

                return session;
            }).ToList();
        }

        /// <summary>
        /// Streams the replies of one Chat call to the consumer as they arrive. Through
        /// EnumeratorCancellation, the token passed to WithCancellation reaches both the call and
        /// the reader. The method returns only when the service ends the stream or an exception is
        /// thrown.
        /// </summary>
        public async IAsyncEnumerable<SuperBuilderWinService.ChatResponse> CallChatAsync(string name, string prompt,
            IEnumerable<ChatMessage> conversationHistory, int sessionId, string queryType, string attachedFiles,
             [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken)
        {
            EnsureConnected();
            

            // The history is projected to role and content pairs, and ToList runs it eagerly. This
            // happens even for query types that leave the history out of the request below.
            var grpcHistory = conversationHistory.Select(msg => new SuperBuilderWinService.ConversationHistory { Role = msg.Role, Content = msg.Content }).ToList();

            // Create request object
            var request = new SuperBuilderWinService.ChatRequest
            {
                Name = name,
                Prompt = prompt,
                SessionId = sessionId
            };

            // Initialize PromptOptions
            var promptOptions = new SuperBuilderWinService.PromptOptions();
            // The query type is matched against enum member names with a case-sensitive string
            // comparison. For example, "Summarize" sets SummarizePrompt, while "summarize", null
            // or any unknown text falls to GenericPrompt. Each branch sets exactly one prompt
            // field.
            switch (queryType?.ToString())
            {
                case nameof(IntelType.Score_Resumes):
                    promptOptions.ScoreResumesPrompt = new SuperBuilderWinService.PromptOptions.Types.ScoreResumesPrompt();
                    break;
                case nameof(IntelType.Score_Documents):
                    promptOptions.ScoreDocumentsPrompt = new SuperBuilderWinService.PromptOptions.Types.ScoreDocumentsPrompt();
                    break;
                case nameof(IntelType.Summarize):
                    promptOptions.SummarizePrompt = new SuperBuilderWinService.PromptOptions.Types.SummarizePrompt();
                    break;
                case nameof(IntelType.Query_Tables):
                    promptOptions.QueryTablesPrompt = new SuperBuilderWinService.PromptOptions.Types.QueryTablesPrompt();
                    break;
                case nameof(IntelType.QueryImages):
                    promptOptions.QueryImagesPrompt = new SuperBuilderWinService.PromptOptions.Types.QueryImagesPrompt();
                    break;
                case nameof(IntelType.SuperAgent):
                    promptOptions.SuperAgentPrompt = new SuperBuilderWinService.PromptOptions.Types.SuperAgentPrompt();
                    break;
                default:
                    promptOptions.GenericPrompt = new SuperBuilderWinService.PromptOptions.Types.GenericPrompt();
                    break;
            }
            request.PromptOptions = promptOptions;

            // Skip conversation history for features that don't support multi-turn history
            if (queryType?.ToString() != nameof(IntelType.QueryImages) &&
                queryType?.ToString() != nameof(IntelType.SuperAgent))
            {
                // History is attached for every query type other than QueryImages and SuperAgent,
                // including a null type.
                request.History.AddRange(grpcHistory);
            }
            // Only a non-empty value is assigned, so the request field otherwise keeps its message
            // default.
            if (!string.IsNullOrEmpty(attachedFiles))
            {
                request.AttachedFiles = attachedFiles;
            }

            // The using disposes the call when enumeration finishes or the consumer stops early.
            // Disposing a streaming call that is still open cancels it.
            using var call = _client!.Chat(request, cancellationToken: cancellationToken);

            // Errors and cancellation from the stream are not caught here. They surface at the
            // consumer's await foreach.
            await foreach (var response in call.ResponseStream.ReadAllAsync(cancellationToken))
            {
                yield return response;
            }
        }

        /// <summary>
        /// EnsureConnected sits outside the try, so use after disposal still throws. Any RPC
        /// failure is returned as text starting with "SayHelloAsync Failed: " in the same string a
        /// reply would use.
        /// </summary>
        public async Task<string> SayHelloAsync(string name)
        {
            EnsureConnected();

            try
            {
                var request = new SuperBuilderWinService.SayHelloRequest { Name = name };
                var reply = await _client!.SayHelloAsync(request);
                return reply.Message;
            }
            catch (Exception ex)
            {
                return "SayHelloAsync Failed: " + ex.Message;
            }
        }

        /// <summary>
        /// The JSON is passed through without checks. Every exception reaches the caller unchanged.
        /// </summary>
        public async Task<SuperBuilderWinService.SetParametersResponse> SetParametersAsync(string jsonForGrpc)
        {
            EnsureConnected();

            try
            {
                var request = new SuperBuilderWinService.SetParametersRequest
                {
                    ParametersJson = jsonForGrpc
                };

                return await _client!.SetParametersAsync(request);
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Sends a separate StopChat RPC and does not touch the token of a running CallChatAsync
        /// stream. Failures are only logged, so the caller cannot tell whether the request arrived.
        /// </summary>
        public async Task StopChatAsync()
        {
            EnsureConnected();

            try
            {
                var request = new SuperBuilderWinService.StopChatRequest();
                await _client!.StopChatAsync(request);

                System.Console.WriteLine("Stop chat request has been sent.");
            }
            catch (Exception ex)
            {
                System.Console.WriteLine("StopChatAsync Failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Unlike most methods here it does not call EnsureConnected, so after disposal the
        /// null-forgiving access fails with NullReferenceException instead. RPC errors occur before
        /// the try and reach the caller.
        /// </summary>
        public async Task<List<RAGFileItem>> GetFileListAsync()
        {
            var request = new SuperBuilderWinService.GetFileListRequest { FileType = "" };
            var response = await _client!.GetFileListAsync(request);
            
            // An empty file-list string means no files. This returns before any JSON parsing.
            if (string.IsNullOrEmpty(response.FileList))
            {
                return new List<RAGFileItem>();
            }

            try
            {
                // Backend sends a JSON array of 2-element tuples: [[path, {metadata}], ...]
                var jsonOptions = new JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true
                };
                
                // Parsing as lists of JsonElement lets each entry be checked for shape before its
                // metadata is typed. Only a JsonException from this outer parse leads to the empty
                // list returned at the end.
                var fileTuples = JsonSerializer.Deserialize<List<List<JsonElement>>>(response.FileList, jsonOptions);
                if (fileTuples == null)
                {
                    return new List<RAGFileItem>();
                }
                
                var items = new List<RAGFileItem>();

                // Entries that have the wrong size, a first element that is not a string, or an
                // empty path are skipped without notice. The result can therefore be shorter than
                // the service's list.
                foreach (var tuple in fileTuples)
                {
                    // Each tuple must have exactly 2 elements: [filePath, metadataObject]
                    if (tuple.Count != 2)
                        continue;
                    
                    // First element must be a string (file path)
                    if (tuple[0].ValueKind != JsonValueKind.String)
                        continue;
                    
                    // Example: a path of C:\docs\a.pdf with metadata file type ".pdf" gives Name
                    // "a.pdf", Type "pdf" and Path "C:\docs". TrimStart removes every leading dot,
                    // and GetDirectoryName returns null for a root path, which becomes "".
                    var filePath = tuple[0].GetString();
                    if (string.IsNullOrEmpty(filePath))
                        continue;
                    // This inner catch takes any exception raised while building one item,
                    // including from the metadata conversion. It drops only that file and keeps
                    // the rest of the list.
                    try
                    {
                        // Deserialize the second element directly to FileMetadataDto
                        var meta = JsonSerializer.Deserialize<FileMetadataDto>(tuple[1], jsonOptions);
                        if (meta == null)
                            continue;
                        
                        // Every listed file starts as RAGFileStatus.Normal. The size text comes
                        // from FormatHelper.FormatFileSize.
                        items.Add(new RAGFileItem
                        {
                            Name = Path.GetFileName(filePath),
                            Type = meta.FileType.TrimStart('.'),
                            Size = FormatHelper.FormatFileSize(meta.Size),
                            Path = Path.GetDirectoryName(filePath) ?? "",
                            DateAdded = meta.DateAdded,
                            Status = RAGFileStatus.Normal
                        });
                    }
                    catch (Exception)
                    {
                        // Skip this file if metadata deserialization fails
                        continue;
                    }
                }

                return items;
            }
            catch (JsonException)
            {
                return new List<RAGFileItem>();
            }
        }

        /// <summary>
        /// The whole list is sent in one RPC as a single JSON array string. An empty list is sent
        /// as "[]" and a null list as the JSON literal null.
        /// </summary>
        public async Task RemoveFilesAsync(List<string> filesToRemove)
        {
            EnsureConnected();

            try
            {
                // Send all file at once in gRPC
                string json = JsonSerializer.Serialize(filesToRemove);

                var request = new SuperBuilderWinService.RemoveFilesRequest { FilesToRemove = json };
                await _client!.RemoveFilesAsync(request);
            }
            catch (RpcException rpcEx)
            {
                // RPC failures are logged with their full status, other failures with their
                // message. Both are rethrown with throw; so the original stack trace is kept.
                System.Console.WriteLine($"RemoveFileAsync RPC Failed: {rpcEx.Status}");
                throw;
            }
            catch (Exception ex)
            {
                System.Console.WriteLine("RemoveFileAsync Failed: " + ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Sends all paths as one JSON array and waits for the upload progress stream to end before
        /// it returns. No cancellation token is passed, so only the service ending the stream or an
        /// error stops the wait.
        /// </summary>
        public async Task AddFilesAsync(List<string> filePaths, Action<string>? onProgress, string? uploadType = null)
        {
            EnsureConnected();

            try
            {
                // Serialize to JSON
                var json = JsonSerializer.Serialize(filePaths);
                
                var request = new SuperBuilderWinService.AddFilesRequest
                {
                    FilesToUpload = json
                };
                
                // UploadType is set only when the caller supplies a non-empty value.
                if (!string.IsNullOrEmpty(uploadType))
                {
                    request.UploadType = uploadType;
                }

                using var call = _client!.AddFiles(request);

                await foreach (var response in
                       call.ResponseStream.ReadAllAsync())
                {
                    // The fallbacks replace null values only, and an empty string passes through
                    // as is. Example: file "a.pdf" with progress "40" becomes "Progressing: a.pdf
                    // (40%)".
                    var file = response.CurrentFileUploading ?? "N/A";
                    var progress = response.CurrentFileProgress ?? "0";

                    var detail = $"Progressing: {file} ({progress}%)";

                    // When no callback is given, the stream is still read to its end and the
                    // progress text is dropped.
                    onProgress?.Invoke(detail);
                }
            }
            catch(Exception ex)
            {
                System.Console.WriteLine("RemoveFileAsync Failed: " + ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Only non-empty names are written to the request. For example, ("", "emb", "") sets only
        /// Embedder and leaves the other two fields at their message defaults.
        /// </summary>
        public async Task<SuperBuilderWinService.SetModelsResponse> SetModelsAsync(string llm, string embedder, string ranker)
        {
            EnsureConnected();

            try
            {
                var request = new SuperBuilderWinService.SetModelsRequest();
                if (!string.IsNullOrEmpty(llm)) request.Llm = llm;
                if (!string.IsNullOrEmpty(embedder)) request.Embedder = embedder;
                if (!string.IsNullOrEmpty(ranker)) request.Ranker = ranker;

                return await _client!.SetModelsAsync(request);
            }
            catch (Exception ex)
            {
                System.Console.WriteLine("SetModelsAsync Failed: " + ex.Message);
                throw;
            }
        }

        /// <summary>
        /// A false result covers two cases: the service reported a false status, or the call threw.
        /// Only the console log tells them apart.
        /// </summary>
        public async Task<bool> LoadModelsAsync()
        {
            EnsureConnected();

            try
            {
                var request = new SuperBuilderWinService.LoadModelsRequest();
                var response = await _client!.LoadModelsAsync(request);
                return response.Status;
            }
            catch (Exception ex)
            {
                System.Console.WriteLine("LoadModelsAsync Failed: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Requests unloading with only the Llm flag set to true. The result is either the
        /// service's ModelsUnloaded text or an error text starting with "Fail to unload model: ",
        /// in the same string.
        /// </summary>
        public async Task<string> UnLoadModelsAsync()
        {
            EnsureConnected();

            try
            {
                var request = new SuperBuilderWinService.UnloadModelsRequest
                {
                    Llm = true
                };
                var response = await _client!.UnloadModelsAsync(request);
                return response.ModelsUnloaded;
            }
            catch (Exception ex)
            {
                System.Console.WriteLine("UnLoadModelAsync Failed: " + ex.Message);
                return "Fail to unload model: " + ex.Message;
            }
        }

        /// <summary>
        /// An empty assistant name is sent when the caller gives none. On failure the returned
        /// string is error text, not configuration data, so a caller that parses the result must
        /// handle both.
        /// </summary>
        public async Task<string> GetConfigAsync(string assistant = "")
        {
            EnsureConnected();

            try
            {
                var request = new SuperBuilderWinService.GetClientConfigRequest { Assistant = assistant };
                var response = await _client!.GetClientConfigAsync(request);
                return response.Data;
            }
            catch (Exception ex)
            {
                System.Console.WriteLine("GetConfigAsync Failed: " + ex.Message);
                return "Faile to set config: " + ex.Message;
            }
        }

        /// <summary>
        /// Reuses the SayHello RPC with the name "UI" and returns its message. An empty string is
        /// the failure result for any exception, though disposal still throws from EnsureConnected.
        /// </summary>
        public async Task<string> GetSystemInfoAsync()
        {
            EnsureConnected();

            try
            {
                var request = new SuperBuilderWinService.SayHelloRequest { Name = "UI" };
                var reply = await _client!.SayHelloAsync(request);
                return reply.Message;
            }
            catch (Exception ex)
            {
                System.Console.WriteLine("RemoveFileAsync Failed: " + ex.Message);
                return ""; // 连接失败
            }
        }

        /// <summary>
        /// Same shape as GetSystemInfoAsync, but it calls the SayHelloPyllm RPC over the same
        /// channel, so the two can report different results. An empty string means the call failed.
        /// </summary>
        public async Task<string> CheckPyllmStatusAsync()
        {
            EnsureConnected();

            try
            {
                var request = new SuperBuilderWinService.SayHelloRequest { Name = "UI" };
                // Use SayHelloPyllm to check the status of pyllm service
                var reply = await _client!.SayHelloPyllmAsync(request);
                return reply.Message;
            }
            catch (Exception ex)
            {
                System.Console.WriteLine("RemoveFileAsync Failed: " + ex.Message);
                return ""; // 连接失败
            }
        }

        /// <summary>
        /// Exports the user configuration to a file on the server.
        /// </summary>
        public async Task<SuperBuilderWinService.ExportUserConfigResponse> ExportConfigAsync(string assistantName, string exportPath)
        {
            // No try block is used, so RPC errors reach the caller unchanged. The export path is
            // only passed along in the request and is never opened locally.
            EnsureConnected();

            var request = new SuperBuilderWinService.ExportUserConfigRequest
            {
                AssistantName = assistantName,
                ExportPath = exportPath
            };

            return await _client!.ExportUserConfigAsync(request);
        }

        /// <summary>
        /// Imports the user configuration from a file on the server.
        /// </summary>
        public async Task<SuperBuilderWinService.ImportUserConfigResponse> ImportConfigAsync(string importPath)
        {
            // On any exception it returns a response with Success set to false and a fixed message
            // instead of throwing. The real error text goes only to the console, so callers must
            // check Success.
            EnsureConnected();

            try
            {
                var request = new SuperBuilderWinService.ImportUserConfigRequest
                {
                    ImportPath = importPath
                };

                return await _client!.ImportUserConfigAsync(request);
            }
            catch (Exception ex)
            {
                System.Console.WriteLine("RemoveFileAsync Failed: " + ex.Message);

                // ---- 异常时返回测试数据 ----
                return new SuperBuilderWinService.ImportUserConfigResponse
                {
                    Success = false, // 测试失败案例
                    Message = "Simulated failure: The configuration file could not be parsed. (Test response)"
                };
            }
        }

        /// <summary>
        /// Takes the same integer session id that CallChatAsync sends. All failures reach the
        /// caller unchanged.
        /// </summary>
        public async Task RemoveSessionAsync(int sessionId)
        {
            EnsureConnected();

            var request = new SuperBuilderWinService.RemoveSessionRequest
            {
                SessionId = sessionId
            };

            await _client!.RemoveSessionAsync(request);
        }

        /// <summary>
        /// Like GetFileListAsync, it skips EnsureConnected. It has no cancellation token, so it
        /// returns only when the download stream ends or fails. TokenId is set only when a
        /// non-empty value is given.
        /// </summary>
        public async Task DownloadFileAsync(string fileUrl, string localPath, IProgress<SuperBuilderWinService.DownloadFilesResponse> progress, string? tokenId = null)
        {
            var request = new SuperBuilderWinService.DownloadFilesRequest { FileUrl = fileUrl, LocalPath = localPath };
            if (!string.IsNullOrEmpty(tokenId))
            {
                request.TokenId = tokenId;
            }

            using var call = _client!.DownloadFiles(request);

            // A new message is built for each report and carries only Progress and FileDownloaded.
            // The progress handler never holds the stream's own reply object, and it receives no
            // other reply fields.
            await foreach (var response in call.ResponseStream.ReadAllAsync())
            {
                // Report progress to UI
                progress.Report(new SuperBuilderWinService.DownloadFilesResponse
                {
                    Progress = response.Progress,
                    FileDownloaded = response.FileDownloaded
                });
            }
        }

        /// <summary>
        /// An RpcException is wrapped in a plain Exception whose message includes the status detail
        /// and whose inner exception is the original. Callers that need the status code must read
        /// InnerException. Other exceptions are logged and rethrown unchanged.
        /// </summary>
        public async Task<SuperBuilderWinService.SetActiveAssistantResponse> SetActiveAssistantAsync(string assistant, string modelsJson)
        {
            EnsureConnected();

            try
            {
                System.Console.WriteLine($"[GrpcClientService] Sending SetActiveAssistant request for assistant: '{assistant}'");
                
                var request = new SuperBuilderWinService.SetActiveAssistantRequest
                {
                    Assistant = assistant,
                    ModelsJson = modelsJson
                };

                return await _client!.SetActiveAssistantAsync(request);
            }
            catch (Grpc.Core.RpcException rpcEx)
            {
                System.Console.WriteLine($"[GrpcClientService] RPC error while setting active assistant: {rpcEx.Status}");
                throw new Exception("Failed to communicate with the backend service: " + rpcEx.Status.Detail, rpcEx);
            }
            catch (Exception ex)
            {
                System.Console.WriteLine("[GrpcClientService] An unexpected error occurred in SetActiveAssistantAsync: " + ex.Message);
                throw;
            }
        }

        /// <summary>
        /// This overload sends a request the caller built. Unlike the string overload it does not
        /// wrap RpcException, so callers receive it unchanged.
        /// </summary>
        public async Task<SuperBuilderWinService.SetActiveAssistantResponse> SetActiveAssistantAsync(SuperBuilderWinService.SetActiveAssistantRequest request)
        {
            EnsureConnected();

            try
            {
                return await _client!.SetActiveAssistantAsync(request);
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Renames one session by id. Failures are logged and then rethrown unchanged.
        /// </summary>
        public async Task<SuperBuilderWinService.SetSessionNameResponse> SetSessionNameAsync(int sessionId, string newName)
        {
            EnsureConnected();

            try
            {
                var request = new SuperBuilderWinService.SetSessionNameRequest
                {
                    SessionId = sessionId,
                    SessionName = newName
                };

                return await _client!.SetSessionNameAsync(request);
            }
            catch (RpcException rpcEx)
            {
                System.Console.WriteLine($"[GrpcClientService] SetSessionNameAsync RPC Failed: {rpcEx.Status}");
                throw;
            }
            catch (Exception ex)
            {
                System.Console.WriteLine("[GrpcClientService] SetSessionNameAsync Failed: " + ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Omitting the flag sends true, while passing an explicit null sends false. Example: ("m")
        /// sends true and ("m", null) sends false.
        /// </summary>
        public async Task RemoveModelAsync(string modelName, bool? isIncompatibleModelRemoval = true)
        {
            EnsureConnected();

            try
            {
                var request = new SuperBuilderWinService.RemoveModelRequest 
                { 
                    ModelName = modelName,
                    IsIncompatibleModelRemoval = isIncompatibleModelRemoval ?? false
                };
                var response = await _client!.RemoveModelAsync(request);

                // Success is signalled by an empty Message. Any other text is thrown as an
                // Exception, which the general catch below logs and rethrows.
                if (!string.IsNullOrEmpty(response.Message))
                {
                    throw new Exception(response.Message);
                }
            }
            catch (RpcException rpcEx)
            {
                System.Console.WriteLine($"[GrpcClientService] RemoveModelAsync RPC Failed: {rpcEx.Status}");
                throw new Exception("Failed to communicate with the backend service: " + rpcEx.Status.Detail, rpcEx);
            }
            catch (Exception ex)
            {
                System.Console.WriteLine("[GrpcClientService] RemoveModelAsync Failed: " + ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Every argument is passed into the request, and downloadLink defaults to an empty string.
        /// RPC failures are wrapped the same way as in SetActiveAssistantAsync.
        /// </summary>
        public async Task<SuperBuilderWinService.UploadModelResponse> UploadModelAsync(string sourceDir, string modelName, string modelType, bool moveDirectory, string downloadLink = "")
        {
            EnsureConnected();

            try
            {
                System.Console.WriteLine($"[GrpcClientService] Sending UploadModel request for model: '{modelName}' from '{sourceDir}'");
                
                // Protobuf string fields reject null with ArgumentNullException. A null argument
                // therefore fails here, and the general catch logs and rethrows it.
                var request = new SuperBuilderWinService.UploadModelRequest
                {
                    SourceDir = sourceDir,
                    Model = modelName,
                    ModelType = modelType,
                    MoveDirectory = moveDirectory,
                    DownloadLink = downloadLink
                };

                return await _client!.UploadModelAsync(request);
            }
            catch (Grpc.Core.RpcException rpcEx)
            {
                System.Console.WriteLine($"[GrpcClientService] RPC error while uploading model: {rpcEx.Status}");
                throw new Exception("Failed to communicate with the backend service: " + rpcEx.Status.Detail, rpcEx);
            }
            catch (Exception ex)
            {
                System.Console.WriteLine("[GrpcClientService] An unexpected error occurred in UploadModelAsync: " + ex.Message);
                throw;
            }
        }

        /// <summary>
        /// RPC failures are wrapped with the status detail and the original kept as the inner
        /// exception. Other exceptions are rethrown unchanged.
        /// </summary>
        public async Task<SuperBuilderWinService.ConvertModelResponse> ConvertModelAsync(string modelPath, string? parameters)
        {
            EnsureConnected();

            try
            {
                System.Console.WriteLine("[GrpcClientService] Sending ConvertModel request for path: '" + modelPath + "'");

                // Null parameters become an empty string, because the protobuf string field does
                // not accept null.
                var request = new SuperBuilderWinService.ConvertModelRequest
                {
                    ModelPath = modelPath,
                    Parameters = parameters ?? ""
                };

                return await _client!.ConvertModelAsync(request);
            }
            catch (Grpc.Core.RpcException rpcEx)
            {
                System.Console.WriteLine($"[GrpcClientService] RPC error while converting model: {rpcEx.Status}");
                throw new Exception("Failed to communicate with the backend service: " + rpcEx.Status.Detail, rpcEx);
            }
            catch (Exception ex)
            {
                System.Console.WriteLine("[GrpcClientService] An unexpected error occurred in ConvertModelAsync: " + ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Any failure is logged and then rethrown unchanged.
        /// </summary>
        public async Task<SuperBuilderWinService.GetMCPServersResponse> GetMCPServersAsync()
        {
            EnsureConnected();
            try
            {
                var request = new SuperBuilderWinService.GetMCPServersRequest();
                return await _client!.GetMCPServersAsync(request);
            }
            catch (Exception ex)
            {
                System.Console.WriteLine("GetMCPServersAsync Failed: " + ex.Message);
                throw;
            }
        }

        /// <summary>
        /// The server is identified only by its name. Every exception reaches the caller unchanged.
        /// </summary>
        public async Task<SuperBuilderWinService.RemoveMCPServerResponse> RemoveMCPServerAsync(string name)
        {
            EnsureConnected();

            try
            {
                var request = new SuperBuilderWinService.RemoveMCPServerRequest { ServerName = name };
                return await _client!.RemoveMCPServerAsync(request);
            }
            catch (Grpc.Core.RpcException)
            {
                throw;
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// The item's Id is sent so the edit targets an existing server. Optional fields that are
        /// null are sent as empty strings, because the message's string fields reject null, and
        /// ServerName is passed as is.
        /// </summary>
        public async Task<SuperBuilderWinService.EditMCPServerResponse> EditMCPServerAsync(MCPServerItem item)
        {
            EnsureConnected();

            try
            {
                var mcpServer = new SuperBuilderWinService.MCPServer
                {
                    Id = item.Id,
                    ServerName = item.ServerName,
                    Command = item.Command ?? "",
                    Args = item.Args ?? "",
                    Url = item.Url ?? "",
                    Env = item.Env ?? ""
                };

                var request = new SuperBuilderWinService.EditMCPServerRequest { Server = mcpServer };
                return await _client!.EditMCPServerAsync(request);
            }
            catch (Grpc.Core.RpcException)
            {
                throw;
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Builds the same server message as EditMCPServerAsync but without an Id, which keeps its
        /// message default.
        /// </summary>
        public async Task<SuperBuilderWinService.AddMCPServerResponse> AddMCPServerAsync(MCPServerItem item)
        {
            EnsureConnected();

            try
            {
                var mcpServer = new SuperBuilderWinService.MCPServer
                {
                    ServerName = item.ServerName,
                    Command = item.Command ?? "",
                    Args = item.Args ?? "",
                    Url = item.Url ?? "",
                    Env = item.Env ?? ""
                };

                var request = new SuperBuilderWinService.AddMCPServerRequest { Server = mcpServer };
                return await _client!.AddMCPServerAsync(request);
            }
            catch (Grpc.Core.RpcException)
            {
                throw;
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Any failure is logged and then rethrown unchanged.
        /// </summary>
        public async Task<SuperBuilderWinService.GetMCPAgentsResponse> GetMCPAgentsAsync()
        {
            EnsureConnected();
            try
            {
                var request = new SuperBuilderWinService.GetMCPAgentsRequest();
                return await _client!.GetMCPAgentsAsync(request);
            }
            catch (Exception ex)
            {
                System.Console.WriteLine("GetMCPAgentAsync Failed: " + ex.Message);
                throw;
            }
        }

        /// <summary>
        /// The caller's request is passed through without changes, and exceptions are not wrapped.
        /// </summary>
        public async Task<SuperBuilderWinService.AddMCPAgentResponse> AddMCPAgentAsync(SuperBuilderWinService.AddMCPAgentRequest request)
        {
            EnsureConnected();
            try
            {
                return await _client!.AddMCPAgentAsync(request);
            }
            catch (Grpc.Core.RpcException)
            {
                throw;
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// The caller's request is passed through without changes, and exceptions are not wrapped.
        /// </summary>
        public async Task<SuperBuilderWinService.EditMCPAgentResponse> EditMCPAgentAsync(SuperBuilderWinService.EditMCPAgentRequest request)
        {
            EnsureConnected();
            try
            {
                return await _client!.EditMCPAgentAsync(request);
            }
            catch (Grpc.Core.RpcException)
            {
                throw;
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// The caller's request is passed through without changes, and exceptions are not wrapped.
        /// </summary>
        public async Task<SuperBuilderWinService.RemoveMCPAgentResponse> RemoveMCPAgentAsync(SuperBuilderWinService.RemoveMCPAgentRequest request)
        {
            EnsureConnected();
            try
            {
                return await _client!.RemoveMCPAgentAsync(request);
            }
            catch (Grpc.Core.RpcException)
            {
                throw;
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// The agent is identified only by its name. Exceptions reach the caller unchanged.
        /// </summary>
        public async Task<SuperBuilderWinService.StartMCPAgentResponse> StartMCPAgentAsync(string agentName)
        {
            EnsureConnected();
            try
            {
                var request = new SuperBuilderWinService.StartMCPAgentRequest { AgentName = agentName };
                return await _client!.StartMCPAgentAsync(request);
            }
            catch (Grpc.Core.RpcException)
            {
                throw;
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// The agent is identified only by its name. Exceptions reach the caller unchanged.
        /// </summary>
        public async Task<SuperBuilderWinService.StopMCPAgentResponse> StopMCPAgentAsync(string agentName)
        {
            EnsureConnected();
            try
            {
                var request = new SuperBuilderWinService.StopMCPAgentRequest { AgentName = agentName };
                return await _client!.StopMCPAgentAsync(request);
            }
            catch (Grpc.Core.RpcException)
            {
                throw;
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// An empty request is sent. Failures are logged and then rethrown.
        /// </summary>
        public async Task<SuperBuilderWinService.GetActiveMCPServersResponse> GetActiveMCPServersAsync()
        {
            EnsureConnected();
            try
            {
                return await _client!.GetActiveMCPServersAsync(new SuperBuilderWinService.GetActiveMCPServersRequest());
            }
            catch (Exception ex)
            {
                System.Console.WriteLine("GetActiveMCPServersAsync Failed: " + ex.Message);
                throw;
            }
        }

        /// <summary>
        /// An empty request is sent. Failures are logged and then rethrown.
        /// </summary>
        public async Task<SuperBuilderWinService.GetActiveMCPAgentsResponse> GetActiveMCPAgentsAsync()
        {
            EnsureConnected();
            try
            {
                return await _client!.GetActiveMCPAgentsAsync(new SuperBuilderWinService.GetActiveMCPAgentsRequest());
            }
            catch (Exception ex)
            {
                System.Console.WriteLine("GetActiveMCPAgentsAsync Failed: " + ex.Message);
                throw;
            }
        }

        /// <summary>
        /// The first call does the work and clears both fields. Any later call, including one made
        /// through Dispose, returns at the check below. Methods called after this throw from
        /// EnsureConnected, except the ones that skip that check.
        /// </summary>
        public async ValueTask DisposeAsync()
        {
            // Avoid duplicate Dispose operation. 
            if (_client == null && _channel == null)
            {
                return;
            }

            try
            {
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(5));
                // The disconnect call is given a token that cancels after five seconds, so the
                // notice to the service is bounded in time; any exception it throws is swallowed
                // so the channel below is still disposed.
                // Awaited before the channel is disposed (which would cancel it), off the caller's context so Dispose cannot deadlock a UI thread.
                await _client!.DisconnectClientAsync(new SuperBuilderWinService.DisconnectClientRequest(), cancellationToken: cts.Token).ResponseAsync.ConfigureAwait(false);
            }
            catch { }
            finally
            {
                // The finally block runs whether or not the disconnect notice succeeded. Clearing
                // both fields makes the early-return check above true for any further call.
                _channel?.Dispose();
                _channel = null;
                _client = null;
            }
        }

        // Make IDisposable work correctly for `using var client = ...`
        public void Dispose() => DisposeAsync().GetAwaiter().GetResult();
    }
}
