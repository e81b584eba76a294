using System.Collections.Generic;

namespace AISuperBuild.DTOs
{
    /// <summary>
    /// An agent in an agents export file (and the package's configure/mcp_agent.json), with the servers it uses.
    /// </summary>
    public class ExportedAgentDto
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public string SystemPrompt { get; set; }
        public List<ExportedServerDto> RelatedServers { get; set; } = new();
    }

    public class ExportedServerDto
    {
        public string Name { get; set; }
        public string Type { get; set; }
        public string Command { get; set; }
        public string Url { get; set; }
        public string Args { get; set; }
        public string Env { get; set; }
    }
}
