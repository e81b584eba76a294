/*
 * Wraps a single HttpClient for two local HTTP services: the LlmService host on port 8001 and the
 * EmbedderService host on port 8000. Each public method sends one request, reads the JSON reply
 * into tuples, records or ModelConfiguration arrays, and turns HttpRequestException (and
 * JsonException in some methods) into false, null or an error result instead of letting it escape.
 * IsLocalInstalled builds on GetModelsStatus and caches its last answer in two fields. Dispose
 * releases the shared HttpClient.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using AISuperBuild.Models;

namespace AISuperBuild.Services;

/// <summary>
/// Service for managing connections and communication with the AI server.
/// </summary>
public class AIClient : IDisposable
{
    /// <summary>
    /// Shared by every request and disposed only by Dispose.
    /// </summary>
    private HttpClient httpClient;

    /// <summary>
    /// Time of the last cached installation check, compared with UtcNow in IsLocalInstalled.
    /// </summary>
    private DateTime localLastChecked;
    private bool localCachedResult;

    public string LlmService { get; set; }
    public string EmbedderService { get; set; }

    /// <summary>
    /// Initializes a new instance of the <see cref="AIClient"/> class.
    /// </summary>
    public AIClient()
    {
        LlmService = "http://127.0.0.1";
        EmbedderService = "http://127.0.0.1";
        localCachedResult = false;
        // A timestamp far in the past makes the first IsLocalInstalled call skip the cache and
        // query the server.
        localLastChecked = DateTime.MinValue.AddDays(1);
        httpClient = new();
    }

    /// <summary>
    /// Any HTTP response, including an error status, counts as running; only an
    /// HttpRequestException gives false.
    /// </summary>
    public async Task<bool> IsRemoteRunning()
    {
        try
        {
            await httpClient.GetAsync($"{EmbedderService}:8000/ping");
            return true;
        }
        catch (HttpRequestException)
        {
            return false;
        }
    }

    public async Task<bool> IsLocalInstalled()
    {
        // If the previous recorded check was under 5 ms ago, the cached answer is reused and the
        // timestamp moved forward.
        if ((DateTime.UtcNow - localLastChecked).TotalMilliseconds < 5)
        {
            localLastChecked = DateTime.UtcNow;
            return localCachedResult;
        }

        var status = await GetModelsStatus();
        if (status == null)
        {
            return localCachedResult = false;
        }

        var typedStatus = status.Value;
        // Only an Unknown state that carries an error message means not installed; an unrecognised
        // status string yields Unknown with a null error and is treated as installed.
        if (typedStatus.State == State.Unknown && typedStatus.Error != null)
        {
            return localCachedResult = false;
        }

        return localCachedResult = true;
    }

    public async Task<(State State, string? Error)?> GetModelsStatus()
    {
        try
        {
            var response = await httpClient.GetAsync($"{LlmService}:8001/status");
            // A non-success status code throws HttpRequestException, which the catch below turns
            // into (Unknown, message).
            response.EnsureSuccessStatusCode();
            var responseContent = (await response.Content.ReadFromJsonAsync<JsonObject>())!;
            var statusString = responseContent["status"]!.ToString();
            // "initialised" and "ready" both map to Preparing, and any other string maps to
            // Unknown.
            var stateMem = statusString switch
            {
                "initialised" => State.Preparing,
                "ready" => State.Preparing,
                "installed" => State.Installed,
                "downloaded" => State.Downloaded,
                _ => State.Unknown,
            };
            return (stateMem, null);
        }
        catch (HttpRequestException e)
        {
            return (State.Unknown, e.Message);
        }
        catch (JsonException e)
        {
            return (State.Unknown, e.Message);
        }
    }
    /// <summary>
    /// Returns the raw "/hw" JSON object unchanged, or null on a network, status-code or JSON
    /// failure.
    /// </summary>
    public async Task<JsonObject?> GetModelsHardware()
    {
        try
        {
            var response = await httpClient.GetAsync($"{LlmService}:8001/hw");
            response.EnsureSuccessStatusCode();
            var responseContent = (await response.Content.ReadFromJsonAsync<JsonObject>())!;
            return responseContent;
        }
        catch (HttpRequestException e)
        {
            return null;
        }
        catch (JsonException e)
        {
            return null;
        }
    }

    public async Task<(ModelConfiguration[]?, string[]?)> GetExistingModels()
    {
        try
        {
            var response = await httpClient.GetAsync($"{LlmService}:8001/models");
            response.EnsureSuccessStatusCode();
            var responseContent = (await response.Content.ReadFromJsonAsync<JsonObject>())!;
            // Builds an AIModel from a node's "storedPath" and "id"; an absent node gives null, so
            // Embedder and Ranker may be null.
            static AIModel? ReadModel(JsonNode? node)
            {
                if (node == null)
                {
                    return null;
                }

                return new()
                {
                    StoredPath = node!["storedPath"]!.GetValue<string>(),
                    ModelId = node!["id"]!.GetValue<string>()
                };
            }

            var modelConfigurations = responseContent["models"]!
                   .AsArray()
                   .Select(node =>
                   {
                       return new ModelConfiguration()
                       {
                           Id = node!["id"]!.GetValue<string>(),
                           DisplayName = node!["displayName"]!.GetValue<string>(),
                           Llm = ReadModel(node!["llm"])!,
                           Embedder = ReadModel(node!["embedder"]),
                           Ranker = ReadModel(node!["ranker"])
                       };
                   })
                   .ToArray();
            
            // "embedders" is read as a plain array of strings.
            var embedderConfigurations = responseContent["embedders"]!
                .AsArray()
                .Select(node => node!.GetValue<string>())
                .ToArray();

            return (modelConfigurations, embedderConfigurations);
        }
        catch (HttpRequestException)
        {
            // Only HttpRequestException is caught here; malformed JSON or missing fields are not
            // handled by this method.
            return (null, null);
        }
    }

    // Language models

    public async Task<bool> AwaitModelInstallConfirmation(string modelId)
    {
        try
        {
            // The anonymous object is serialised as the POST body holding the model id.
            var requestContent = JsonContent.Create(new
            {
                ModelId = modelId
            });
            var response = await httpClient.PostAsync($"{LlmService}:8001/installConfirm", requestContent);
            response.EnsureSuccessStatusCode();
            return true;
        }
        catch (HttpRequestException)
        {
            return false;
        }
    }

    public async Task<ModelConfiguration[]?> GetAllSelectableModels()
    {
        try
        {
            var response = await httpClient.GetAsync($"{LlmService}:8001/selectable");
            response.EnsureSuccessStatusCode();
            // Unlike "/models", this endpoint returns a top-level JSON array, and every entry must
            // contain llm, embedder and ranker objects with developerId and modelId.
            var responseContent = (await response.Content.ReadFromJsonAsync<JsonArray>())!;
            var modelConfigurations = responseContent
                .AsArray()
                .Select(node =>
                {
                    return new ModelConfiguration()
                    {
                        Id = node!["id"]!.GetValue<string>(),
                        DisplayName = node!["displayName"]!.GetValue<string>(),
                        Llm = new()
                        {
                            DeveloperId = node!["llm"]!["developerId"]!.GetValue<string>(),
                            ModelId = node!["llm"]!["modelId"]!.GetValue<string>(),
                        },
                        Embedder = new()
                        {
                            DeveloperId = node!["embedder"]!["developerId"]!.GetValue<string>(),
                            ModelId = node!["embedder"]!["modelId"]!.GetValue<string>(),
                        },
                        Ranker = new()
                        {
                            DeveloperId = node!["ranker"]!["developerId"]!.GetValue<string>(),
                            ModelId = node!["ranker"]!["modelId"]!.GetValue<string>(),
                        },
                    };
                })
                .ToArray();

            return modelConfigurations;
        }
        catch (HttpRequestException)
        {
            return null;
        }
    }

    public async Task<(SetModelResult, string? Error)> SelectModel(string modelId, bool useCpu)
    {
        try
        {
            var requestContent = JsonContent.Create(new
            {
                ModelId = modelId,
                UseCpu = useCpu
            });
            var response = await httpClient.PostAsync($"{LlmService}:8001/models/select", requestContent);
            response.EnsureSuccessStatusCode();
            var responseContent = (await response.Content.ReadFromJsonAsync<JsonObject>())!;
            // Only a "status" field equal to "success" counts as success; a missing field or any
            // other value gives Failed.
            if (responseContent["status"]?.ToString() != "success")
            {
                return (new SetModelResult.Failed(), null);
            }

            return (new SetModelResult.Success(), null);
        }
        catch (HttpRequestException)
        {
            return (new SetModelResult.HttpError(), null);
        }
        catch (JsonException)
        {
            // A JSON parsing failure is reported as HttpError as well, and the error text is
            // always null in the returned result.
            return (new SetModelResult.HttpError(), null);
        }
    }

    public void Dispose() => httpClient.Dispose();
}

public enum State { Unknown, Preparing, Installed, Downloaded }

/// <summary>
/// Closed set of outcomes for SelectModel, told apart by their nested record type.
/// </summary>
public abstract record SetModelResult
{
    public record Success : SetModelResult;
    public record Failed : SetModelResult;
    public record HttpError : SetModelResult;
}
