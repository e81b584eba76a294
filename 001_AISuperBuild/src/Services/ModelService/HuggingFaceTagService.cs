/*
 * Looks up display category tags for models and keeps them in a JSON cache file on disk. A
 * download link is parsed into a provider and a model id. GetTagsAsync then returns cached tags,
 * or queries the Hugging Face or ModelScope API and maps the raw pipeline or task names to a few
 * display categories. GetTagsFromLocalModel does the same from a local README's YAML front matter,
 * keyed by model name. All paths share the in-memory _tagCache, which the constructor loads once
 * and SaveCache rewrites in full after every new entry. A stored cache is discarded when its
 * version differs from the running assembly version.
 */
using System.IO;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using AISuperBuild.Helpers;
using Microsoft.Extensions.Configuration;

namespace AISuperBuild.Services.ModelService
{
    public class HuggingFaceTagService
    {
        /// <summary>
        /// Keys are either ids parsed from links (such as "Qwen/Qwen2-7B") or local model names,
        /// compared case-sensitively. The lists stored here are the same instances returned to
        /// callers.
        /// </summary>
        private Dictionary<string, List<string>> _tagCache = new();

        private readonly string _cacheFilePath;
        private readonly HttpClient _httpClient;
        private readonly string _huggingFaceUrl;
        private readonly string _modelScopeUrl;

        /// <summary>
        /// The API hosts come from AppSettings:HuggingFaceUrl and AppSettings:ModelScopeUrl.
        /// </summary>
        public HuggingFaceTagService(IConfiguration? configuration = null)
        {
            // Trailing slashes are trimmed so the API URLs built by appending "/api/..." never get
            // a doubled slash.
            _huggingFaceUrl = (configuration?["AppSettings:HuggingFaceUrl"] ?? "https://huggingface.co").TrimEnd('/');
            _modelScopeUrl = (configuration?["AppSettings:ModelScopeUrl"] ?? "https://www.modelscope.cn").TrimEnd('/');
            _cacheFilePath = PathHelper.GetModelInfoPath();
            _httpClient = new HttpClient();
            _httpClient.DefaultRequestHeaders.Add("User-Agent", "AISuperBuild-App/1.0");
            // Must run after _cacheFilePath is assigned, since LoadCache reads that path.
            LoadCache();
        }

        /// <summary>
        /// A version mismatch, an unreadable file or a JSON error each leave an empty cache without
        /// touching the file, which is only rewritten on the next save. A missing file is created
        /// at once holding an empty cache stamped with the current version.
        /// </summary>
        private void LoadCache()
        {
            string currentVersion = GetAppVersion();

            if (File.Exists(_cacheFilePath))
            {
                try
                {
                    string json = File.ReadAllText(_cacheFilePath);
                    var cacheData = JsonSerializer.Deserialize<CacheData>(json);

                    if (cacheData != null && cacheData.Version == currentVersion)
                    {
                        _tagCache = cacheData.Models ?? new Dictionary<string, List<string>>();
                    }
                    else
                    {
                        _tagCache = new Dictionary<string, List<string>>();
                    }
                }
                catch
                {
                    _tagCache = new Dictionary<string, List<string>>();
                }
            }
            else
            {
                SaveCache();
            }
        }

        /// <summary>
        /// Serializes the whole cache on every call. Any I/O or serialization failure is swallowed,
        /// so memory can hold entries the file lacks.
        /// </summary>
        private void SaveCache()
        {
            try
            {
                var cacheData = new CacheData
                {
                    Version = GetAppVersion(),
                    Models = _tagCache
                };

                string json = JsonSerializer.Serialize(cacheData, new JsonSerializerOptions { WriteIndented = true });
                File.WriteAllText(_cacheFilePath, json);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// An unrecognised or empty link returns an empty list and caches nothing. A cache hit
        /// returns without any network call.
        /// </summary>
        public async Task<List<string>> GetTagsAsync(string downloadLink)
        {
            var (provider, modelId) = IdentifyProviderAndId(downloadLink);
            if (string.IsNullOrWhiteSpace(modelId))
            {
                return new List<string>();
            }

            if (_tagCache.ContainsKey(modelId))
            {
                return _tagCache[modelId];
            }

            try
            {
                List<string> tags = new();
                if (provider == "HuggingFace")
                {
                    tags = await GetHuggingFaceTagsInternalAsync(modelId);
                }
                else if (provider == "ModelScope")
                {
                    tags = await GetModelScopeTagsInternalAsync(modelId);
                }

                // Both fetchers always return at least one tag, so every lookup that completes
                // without an exception is cached and persisted.
                if (tags.Count > 0)
                {
                    _tagCache[modelId] = tags;
                    SaveCache();
                }
                
                return tags;
            }
            catch (HttpRequestException)
            {
                 // Transport failures, malformed JSON and timeouts (HttpClient reports a timeout
                 // as TaskCanceledException) are all treated as a model with no online metadata.
                 // These fallback results are not cached, so a later call retries the request.
                 return new List<string> { "Local / Unknown" };
            }
            catch (JsonException)
            {
                 return new List<string> { "Local / Unknown" };
            }
            catch (TaskCanceledException)
            {
                 return new List<string> { "Local / Unknown" };
            }
            catch (Exception)
            {
                // Any other exception yields "Error", which is also left uncached.
                return new List<string> { "Error" };
            }
        }

        /// <summary>
        /// Each Tasks[].Name is mapped, with "Other" results and duplicates dropped. For example,
        /// names "text-generation" and "text2text-generation" both map to "Text-to-Text", leaving
        /// one entry. If nothing survives, the fallback is the custom override for the id or
        /// "Unknown / Local".
        /// </summary>
        private async Task<List<string>> GetModelScopeTagsInternalAsync(string modelId)
        {
            var apiUrl = $"{_modelScopeUrl}/api/v1/models/{modelId}";
            var jsonString = await _httpClient.GetStringAsync(apiUrl);
            
            using var doc = JsonDocument.Parse(jsonString);
            var tags = new List<string>();

            JsonElement rootData;
            // Some responses wrap the model object in a Data property. When it is absent, the root
            // itself is read as the model object.
            if (!TryGetPropertyIgnoreCase(doc.RootElement, "Data", out rootData))
            {
                rootData = doc.RootElement;
            }

            if (rootData.ValueKind == JsonValueKind.Object)
            {
                if (TryGetPropertyIgnoreCase(rootData, "Tasks", out var tasksEl))
                {
                    if (tasksEl.ValueKind == JsonValueKind.Array)
                    {
                        foreach (var task in tasksEl.EnumerateArray())
                        {
                            if (task.ValueKind == JsonValueKind.Object && TryGetPropertyIgnoreCase(task, "Name", out var nameEl))
                            {
                                if (nameEl.ValueKind == JsonValueKind.String)
                                {
                                    AddMappedTag(nameEl.GetString(), modelId, tags);
                                }
                            }
                        }
                    }
                }
            }
            
            if (tags.Count == 0)
            {
                tags.Add(MapPipelineTagToDisplay(null, modelId));
            }
            
            return tags;
        }

        /// <summary>
        /// Reads only pipeline_tag, matched case-sensitively, so the result always holds exactly
        /// one tag. A missing or null value gives the custom override or "Unknown / Local".
        /// </summary>
        private async Task<List<string>> GetHuggingFaceTagsInternalAsync(string modelId)
        {
            var apiUrl = $"{_huggingFaceUrl}/api/models/{modelId}";
            var jsonString = await _httpClient.GetStringAsync(apiUrl);
            
            using var doc = JsonDocument.Parse(jsonString);
            var tags = new List<string>();

            string? rawTag = null;
            if (doc.RootElement.TryGetProperty("pipeline_tag", out var pipelineTag))
            {
                if (pipelineTag.ValueKind != JsonValueKind.Null)
                {
                    rawTag = pipelineTag.GetString();
                }
            }
            
            // Map the single pipeline tag (custom model overrides take precedence)
            tags.Add(MapPipelineTagToDisplay(rawTag, modelId));

            // If after all processing there are no tags, add "Unknown"
            if (tags.Count == 0)
            {
                tags.Add("Unknown");
            }
            
            return tags;
        }

        private (string Provider, string ModelId) IdentifyProviderAndId(string downloadLink)
        {
            if (string.IsNullOrWhiteSpace(downloadLink))
            {
                return ("Unknown", string.Empty);
            }

            string lowerLink = downloadLink;
            
            if (lowerLink.Contains("huggingface.co", StringComparison.OrdinalIgnoreCase))
            {
                string id = ExtractIdAfterPrefix(lowerLink, "huggingface.co/");
                if (id.StartsWith("models/"))
                {
                    id = id.Substring(7);
                }
                return ("HuggingFace", id);
            }
            
            if (lowerLink.Contains("modelscope.cn", StringComparison.OrdinalIgnoreCase))
            {
                string id = ExtractIdAfterPrefix(lowerLink, "modelscope.cn/models/");
                if (string.IsNullOrEmpty(id))
                {
                    id = ExtractIdAfterPrefix(lowerLink, "modelscope.cn/");
                }
                return ("ModelScope", id);
            }
            
            return ("Unknown", string.Empty);
        }

        /// <summary>
        /// Uses the first case-insensitive match of the prefix, cuts at the first '?' and removes
        /// trailing slashes. Returns empty when the prefix is absent.
        /// </summary>
        private string ExtractIdAfterPrefix(string url, string prefix)
        {
            int index = url.IndexOf(prefix, StringComparison.OrdinalIgnoreCase);
            if (index == -1)
            {
                return string.Empty;
            }
            
            string idPart = url.Substring(index + prefix.Length);
            int qIndex = idPart.IndexOf('?');
            if (qIndex != -1)
            {
                idPart = idPart.Substring(0, qIndex);
            }
            
            return idPart.TrimEnd('/');
        }

        /// <summary>
        /// Shares the cache with link-based ids but keys it by modelName. Unlike the online path, a
        /// missing README and a read failure are both cached and persisted, so they are not retried
        /// while the cache file version stays the same.
        /// </summary>
        public List<string> GetTagsFromLocalModel(string modelFolderPath, string modelName)
        {
            if (string.IsNullOrWhiteSpace(modelName))
            {
                return new List<string>();
            }

            if (_tagCache.ContainsKey(modelName))
            {
                return _tagCache[modelName];
            }

            var tags = new List<string>();
            var readmePath = Path.Combine(modelFolderPath, "README.md");

            if (!File.Exists(readmePath))
            {
                tags.Add("Unknown / Local");
                _tagCache[modelName] = tags;
                SaveCache();
                return tags;
            }

            try
            {
                var lines = new List<string>();
                // Use FileShare.ReadWrite to avoid locking the file
                using (var fs = new FileStream(readmePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (var sr = new StreamReader(fs))
                {
                    string? line;
                    while ((line = sr.ReadLine()) != null)
                    {
                        lines.Add(line);
                    }
                }

                // The first "---" opens the front matter and the next one ends the scan.
                // pipeline_tag lines outside that block are ignored, and inside it the last one
                // wins.
                bool inYaml = false;
                string? rawPipelineTag = null;

                foreach (var line in lines)
                {
                    var trimmedLine = line.Trim();
                    if (trimmedLine == "---")
                    {
                        if (inYaml)
                        {
                            break;
                        }
                        inYaml = true;
                        continue;
                    }

                    if (inYaml)
                    {
                        if (trimmedLine.StartsWith("pipeline_tag:"))
                        {
                            // Takes the raw text after the key, so "pipeline_tag:  fill-mask "
                            // becomes "fill-mask" and maps to "Text-to-Text". A quoted value keeps
                            // its quotes and maps to "Other".
                            rawPipelineTag = trimmedLine.Substring("pipeline_tag:".Length).Trim();
                        }
                    }
                }

                var mappedTag = MapPipelineTagToDisplay(rawPipelineTag, modelName);
                if (!tags.Contains(mappedTag))
                {
                    tags.Insert(0, mappedTag);
                }
            }
            catch (Exception)
            {
                 tags.Add("Error");
            }
            
            if (tags.Count == 0)
            {
                tags.Add("Unknown");
            }

            _tagCache[modelName] = tags;
            SaveCache();
            
            return tags;
        }

        /// <summary>
        /// Checks the cache only, with no network or disk access. The id parsed from the link is
        /// tried first, then fullName, the key used by local README lookups.
        /// </summary>
        public bool TryGetTagsFromCache(string downloadLink, string fullName, out List<string> tags)
        {
            tags = new List<string>();
            string modelId = IdentifyProviderAndId(downloadLink).ModelId;

            if (!string.IsNullOrEmpty(modelId))
            {
                if (_tagCache.TryGetValue(modelId, out var cachedTags))
                {
                    tags = cachedTags;
                    return true;
                }
            }

            if (!string.IsNullOrEmpty(fullName))
            {
                if (_tagCache.TryGetValue(fullName, out var cachedTagsFull))
                {
                    tags = cachedTagsFull;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// The per-model override is checked before the raw tag, so it wins even when no tag
        /// exists. The raw tag is lowercased before matching, so "Feature-Extraction" maps to
        /// "Embedding". Any unlisted value yields "Other".
        /// </summary>
        private string MapPipelineTagToDisplay(string? pipelineTag, string modelId)
        {
            if (_customModelTags.TryGetValue(modelId, out var ovmMappedTag))
            {
                return ovmMappedTag;
            }

            if (string.IsNullOrWhiteSpace(pipelineTag))
            {
                return "Unknown / Local";
            }

            return pipelineTag.ToLower() switch
            {
                "text-generation" => "Text-to-Text",
                "text2text-generation" => "Text-to-Text",
                "image-text-to-text" => "Image-Text-to-Text",
                "multi-modal" => "Image-Text-to-Text",
                "sentence-similarity" => "Embedding",
                "feature-extraction" => "Embedding",
                "text-classification" => "Embedding",
                "text-ranking" => "Embedding",
                "nlp-common" => "Text-to-Text",
                "fill-mask" => "Text-to-Text",
                _ => "Other"
            };
        }

        /// <summary>
        /// Keys are compared case-insensitively against ids parsed from links and against local
        /// model names.
        /// </summary>
        private static readonly Dictionary<string, string> _customModelTags = new(StringComparer.OrdinalIgnoreCase)
        {
            // 手动覆盖 OVM 模型的系统标签
            { "OpenVINO/Qwen2.5-7B-Instruct-int4-ov", "Text-to-Text" },
            { "OpenVINO/Qwen3-8B-int4-ov", "Text-to-Text" },
            { "OpenVINO/Phi-3.5-mini-instruct-int4-cw-ov", "Text-to-Text" },
            { "OpenVINO/DeepSeek-R1-Distill-Qwen-7B-int4-ov", "Text-to-Text" },
            { "OpenVINO/bge-base-en-v1.5-int8-ov", "Embedding" },
            { "OpenVINO/bge-reranker-base-int8-ov", "Embedding" }
        };

        /// <summary>
        /// Used only by the ModelScope path to build a multi-tag list, skipping "Other" and any
        /// category already present.
        /// </summary>
        private void AddMappedTag(string? rawTag, string modelId, List<string> tags)
        {
            string mapped = MapPipelineTagToDisplay(rawTag, modelId);
            if (mapped != "Other" && !tags.Contains(mapped))
            {
                tags.Add(mapped);
            }
        }

        /// <summary>
        /// Tries the exact name, then all-lowercase, then all-uppercase. For example, "Tasks"
        /// matches "Tasks", "tasks" or "TASKS", but not "TaSks".
        /// </summary>
        internal static bool TryGetPropertyIgnoreCase(JsonElement element, string propName, out JsonElement value)
        {
            if (element.TryGetProperty(propName, out value)) return true;
            if (element.TryGetProperty(propName.ToLower(), out value)) return true;
            if (element.TryGetProperty(propName.ToUpper(), out value)) return true;
            return false;
        }

        private string GetAppVersion()
        {
            return System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "1.0.0.0";
        }

        /// <summary>
        /// Shape of the cache file: the app version that wrote it and the model-to-tags map.
        /// </summary>
        private class CacheData
        {
            public string Version { get; set; } = string.Empty;
            public Dictionary<string, List<string>> Models { get; set; } = new();
        }
    }
}
