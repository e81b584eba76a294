/*
 * Fetches the marketplace list of hosted MCP servers over HTTP, maps each returned DTO to a UI
 * item and keeps the result as an in-memory cache on one shared instance. GetMarketplaceItemsAsync
 * answers from the cache unless it is empty or a refresh is forced. Otherwise it PUTs a JSON query
 * to ApiUrl, maps the server list through MapToUiItem and stores it. Every item handed out is a
 * copy made by CloneItem, so callers can change fields such as IsInstalled without altering the
 * cache.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using AISuperBuild.DTOs;
using AISuperBuild.Models;

namespace AISuperBuild.Services.MCP
{
    public class McpDataService
    {
        /// <summary>
        /// Created once in the private constructor and reused for every request, with the
        /// User-Agent and Accept headers added there.
        /// </summary>
        private readonly HttpClient _httpClient;
        /// <summary>
        /// The marketplace API's base address: AppSettings:McpMarketplaceUrl, set at start.
        /// </summary>
        public static string BaseUrl { get; set; } = "https://www.modelscope.cn";
        /// <summary>
        /// Built on each read, so a BaseUrl set at start takes effect; TrimEnd keeps a trailing '/'
        /// on BaseUrl from producing a doubled slash before openapi.
        /// </summary>
        public static string ApiUrl => BaseUrl.TrimEnd('/') + "/openapi/v1/mcp/servers";
        
        // 本地缓存 (仅缓存服务器列表)
        private List<MCPMarketplaceItem> _cachedServerItems;

        public static McpDataService Instance => _instance.Value;
        /// <summary>
        /// Lazy builds the single instance on the first read of Instance; the constructor is
        /// private, so this is the only way to obtain one.
        /// </summary>
        private static readonly Lazy<McpDataService> _instance = new(() => new McpDataService());

        private McpDataService() 
        {
            _httpClient = new HttpClient();
            _httpClient.DefaultRequestHeaders.Add("User-Agent", "IntelAIA/2.2.0");
            _httpClient.DefaultRequestHeaders.Add("Accept", "application/json");
        }

        public async Task<List<MCPMarketplaceItem>> GetMarketplaceItemsAsync(bool forceRefresh = false)
        {
            // An empty cached list counts as no cache and leads to a new request.
            if (!forceRefresh && _cachedServerItems != null && _cachedServerItems.Any())
            {
                return _cachedServerItems.Select(item => CloneItem(item)).ToList();
            }

            try
            {
                // 构造请求体 (移除搜索关键词，在前端处理)
                var requestBody = new
                {
                    PageNumber = 1,
                    Filter = new { IsHosted = true },
                    SortType = 1,
                    PageSize = 100,
                    Search = ""
                };

                // Only page 1 with a page size of 100 is requested, so at most 100 hosted servers
                // come back; further pages are not fetched.
                var json = JsonConvert.SerializeObject(requestBody);
                var content = new StringContent(json, Encoding.UTF8, "application/json");

                // 发送 HTTP 请求
                var response = await _httpClient.PutAsync(ApiUrl, content);
                // A non-success status throws here and is handled by the catch below.
                response.EnsureSuccessStatusCode();

                var responseString = await response.Content.ReadAsStringAsync();
                var apiResponse = JsonConvert.DeserializeObject<McpServerApiResponse>(responseString);

                // When the call succeeds but the payload reports failure or has no server list,
                // nothing is cached and the empty list at the end is returned.
                if (apiResponse != null && apiResponse.Success && apiResponse.Data?.ServerList != null)
                {
                    // 解析并映射为 UI Model
                    _cachedServerItems = apiResponse.Data.ServerList
                        .Select(dto => MapToUiItem(dto))
                        .ToList();

                    return _cachedServerItems.Select(item => CloneItem(item)).ToList();
                }
            }
            catch (Exception)
            {
                // A failed request falls back to the last cached list whenever one exists, even an
                // empty one; only with no cache at all does the exception reach the caller.
                if (_cachedServerItems != null) return _cachedServerItems.Select(CloneItem).ToList();
                throw; // 向上抛出，让 Loader 弹出本地 JSON 加载的提示
            }

            return new List<MCPMarketplaceItem>();
        }

        /// <summary>
        /// Copies the item with a new Tags list, or an empty one when the source has none; the
        /// other fields are assigned as they are.
        /// </summary>
        private MCPMarketplaceItem CloneItem(MCPMarketplaceItem source)
        {
            return new MCPMarketplaceItem
            {
                Id = source.Id,
                Name = source.Name,
                Author = source.Author,
                Description = source.Description,
                ViewCount = source.ViewCount,
                Tags = source.Tags != null ? new List<string>(source.Tags) : new List<string>(),
                IconUrl = source.IconUrl,
                IsInstalled = source.IsInstalled,
            };
        }

        /// <summary>
        /// 将 API 返回的庞大 DTO 映射为程序 UI 需要的精简对象
        /// </summary>
        private MCPMarketplaceItem MapToUiItem(McpServerDto dto)
        {
            // 优先读取英文描述与名称
            string name = dto.DefaultName;
            string desc = dto.DefaultDescription;
            // An 'en' locale replaces both name and description, whatever values it holds; without
            // one the default name and description stay.
            if (dto.Locales != null && dto.Locales.ContainsKey("en"))
            {
                name = dto.Locales["en"].Name;
                desc = dto.Locales["en"].Description;
            }

            // 合并分类和自定义标签
            var mergedTags = new List<string>();
            // Categories come first, then tags; duplicates between the two are kept.
            if (dto.Categories != null) mergedTags.AddRange(dto.Categories);
            if (dto.Tags != null) mergedTags.AddRange(dto.Tags);

            return new MCPMarketplaceItem
            {
                Id = dto.Id,
                Name = name,
                Author = dto.Publisher,
                Description = desc,
                ViewCount = dto.ViewCount,
                Tags = mergedTags,
                IconUrl = !string.IsNullOrEmpty(dto.LogoUrl) ? dto.LogoUrl : "pack://application:,,,/Image/default_mcp_logo.png",
                IsInstalled = false // 具体的安装状态会在 ViewModel 中比对 config 后再赋值
            };
        }
    }
}
