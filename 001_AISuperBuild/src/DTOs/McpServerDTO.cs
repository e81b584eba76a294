/*
 * Newtonsoft.Json shapes for a server-list API reply. The envelope carries a success flag and
 * message, and "data" wraps "mcp_server_list". Each listed server has counts, categories, tags and
 * a publisher. Its default "name" and "description" are mapped to DefaultName and
 * DefaultDescription, and Locales holds per-locale overrides of the same two fields.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace AISuperBuild.DTOs
{
    /// <summary>
    /// API 响应根结构
    /// </summary>
    public class McpServerApiResponse
    {
        [JsonProperty("success")]
        public bool Success { get; set; }
        [JsonProperty("message")]
        public string Message { get; set; } = null!;
        [JsonProperty("data")]
        public McpServerData Data { get; set; } = null!;
    }

    public class McpServerData
    {
        [JsonProperty("mcp_server_list")]
        public List<McpServerDto> ServerList { get; set; } = null!;
    }

    public class McpServerDto
    {
        [JsonProperty("id")]
        public string Id { get; set; } = null!;
        [JsonProperty("name")]
        public string DefaultName { get; set; } = null!;
        [JsonProperty("logo_url")]
        public string LogoUrl { get; set; } = null!;
        [JsonProperty("description")]
        public string DefaultDescription { get; set; } = null!;
        [JsonProperty("view_count")]
        public int ViewCount { get; set; }
        [JsonProperty("categories")]
        public List<string> Categories { get; set; } = null!;
        [JsonProperty("tags")]
        public List<string> Tags { get; set; } = null!;
        [JsonProperty("publisher")]
        public string Publisher { get; set; } = null!;
        /// <summary>
        /// Keyed by the locale string the API sends. Each value repeats name and description in
        /// that locale.
        /// </summary>
        [JsonProperty("locales")]
        public Dictionary<string, McpLocaleDetail> Locales { get; set; } = null!;
    }

    public class McpLocaleDetail
    {
        [JsonProperty("name")]
        public string Name { get; set; } = null!;
        [JsonProperty("description")]
        public string Description { get; set; } = null!;
    }
}
