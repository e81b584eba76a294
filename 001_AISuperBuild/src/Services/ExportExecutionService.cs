/*
 * Each step writes under one staging root (configure/, model/ or knowledgebase/), and the export
 * options decide which steps run. The local Step function shares one byte-weighted progress scale
 * across all steps. Every step receives the cancellation token, and the finally block removes both
 * the staging folder and the temporary zip whether the export succeeds, throws or is cancelled.
 */
using System.IO;
using AISuperBuild.DTOs;
using AISuperBuild.Helpers;
using AISuperBuild.Models;
using AISuperBuild.Models.Results;
using AISuperBuild.Services.Configuration;
using AISuperBuild.Services.MCP;
using AISuperBuild.Services.ModelService;
using AISuperBuild.Services.RAG;
using Newtonsoft.Json;

namespace AISuperBuild.Services
{
    /// <summary>
    /// Writes the package ImportExecutionService reads: configure/app_info.json, configure/assistant.json,
    /// configure/mcp_agent.json, model/&lt;type&gt;/&lt;name&gt;.zip and the files of knowledgebase/, staged in a
    /// temp folder and zipped (ZipCrypto when a password is given). The chosen path is written only at
    /// the end, so a failed or cancelled export leaves no file there.
    /// </summary>
    public class ExportExecutionService : IExportExecutionService
    {
        private readonly IConfigService _configService;
        private readonly IModelService _modelService;
        private readonly IRAGStateService _ragStateService;
        private readonly IMCPService _mcpService;

        public ExportExecutionService(IConfigService configService, IModelService modelService, IRAGStateService ragStateService, IMCPService mcpService)
        {
            _configService = configService;
            _modelService = modelService;
            _ragStateService = ragStateService;
            _mcpService = mcpService;
        }

        public async Task ExecuteExportAsync(ExportOptionsResult options, string savePath, IProgress<(string message, int percent)> progress, CancellationToken token)
        {
            // A fresh GUID per call keeps separate exports from colliding, and the zip sits beside
            // the staging folder rather than inside it, so the final compression cannot include
            // its own output.
            string staging = Path.Combine(Path.GetTempPath(), "AISuperBuild_Export_" + Guid.NewGuid());
            string tempZip = staging + ".zip";
            string configureDir = Path.Combine(staging, "configure");
            Directory.CreateDirectory(configureDir);
            try
            {
                progress.Report(("Collecting configurations...", 0));
                await File.WriteAllTextAsync(Path.Combine(configureDir, "app_info.json"),
                    JsonConvert.SerializeObject(new { AppVersion = AppVersionHelper.GetAppVersion(), ExportTime = DateTime.Now }, Formatting.Indented), token);

                string assistantsPath = PathHelper.GetAssistantsConfigPath();
                if (options.IncludeAssistants && File.Exists(assistantsPath))
                    File.Copy(assistantsPath, Path.Combine(configureDir, "assistant.json"));

                if (options.IncludeMCPAgent)
                    await File.WriteAllTextAsync(Path.Combine(configureDir, "mcp_agent.json"), JsonConvert.SerializeObject(ExportAgents(), Formatting.Indented), token);

                // Without a configured hub, models are skipped even when requested, because their
                // folders cannot be located.
                string hub = _configService.AppConfig?.LocalModelHub ?? string.Empty;
                // Only models with status Available whose folder exists under the hub are
                // exported; a model that is listed but missing on disk is dropped without a
                // message.
                var models = options.IncludeModels && hub.Length > 0
                    ? _modelService.GetAllModels().Where(m => m.Status == ModelStatus.Available)
                        .Select(m => (Info: m.ModelInfo, Dir: Path.Combine(hub, m.ModelInfo.FullName))).Where(m => Directory.Exists(m.Dir)).ToList()
                    : new();
                // The importer reads knowledgebase/ flat, so of same-named files only the first is kept.
                var kbFiles = options.IncludeKnowledgeBase
                    ? _ragStateService.GetAllFiles().Select(f => f.FullPath).Where(File.Exists)
                        .GroupBy(f => Path.GetFileName(f), StringComparer.OrdinalIgnoreCase).Select(g => g.First()).ToList()
                    : new();

                // Sums every file under the folder recursively; it is called once per model for
                // the progress total and again for that model's step weight.
                static long Size(string dir) => Directory.GetFiles(dir, "*", SearchOption.AllDirectories).Sum(f => new FileInfo(f).Length);
                // The next line doubles this and adds 1, so the divisor is never zero even with no
                // content; for example, 50 MB of content gives a total of 100 MB + 1 byte, and 50
                // MB staged maps to 49%.
                long contentBytes = models.Sum(m => Size(m.Dir)) + kbFiles.Sum(f => new FileInfo(f).Length);
                // Every byte is handled twice (staged, then zipped); 100 is reported only at the end.
                double total = 2.0 * contentBytes + 1, done = 0;
                // Reserves the next slice of the scale for a step: it reports the step's start at
                // once, advances the running total, and returns a reporter that treats its value f
                // as the fraction done, mapping it to start + f·bytes.
                IProgress<double> Step(string message, long bytes)
                {
                    double start = done;
                    done += bytes;
                    progress.Report((message, (int)Math.Min(99, start * 100 / total)));
                    return new Progress<double>(f => progress.Report((message, (int)Math.Min(99, (start + f * bytes) * 100 / total))));
                }

                foreach (var (info, dir) in models)
                {
                    // Models without a type go under model/Unknown/, so the path never has an
                    // empty segment.
                    string type = string.IsNullOrEmpty(info.ModelType) ? "Unknown" : info.ModelType;
                    // A null password leaves each model archive unencrypted; only the outer
                    // package at the end receives options.EncryptionPassword.
                    await CancellableFileHelper.CompressDirectoryAsync(dir, Path.Combine(staging, "model", type, info.FullName + ".zip"), null,
                        Step($"Exporting Model: {info.FullName}", Size(dir)), token);
                }
                // The folder is always in the package (setup-mode import requires it), empty when there are no files.
                Directory.CreateDirectory(Path.Combine(staging, "knowledgebase"));
                // Files were deduplicated by name above, so each copy target under knowledgebase/
                // is unique.
                foreach (var file in kbFiles)
                {
                    await CancellableFileHelper.CopyFileAsync(file, Path.Combine(staging, "knowledgebase", Path.GetFileName(file)),
                        Step($"Exporting Knowledge Base: {Path.GetFileName(file)}", new FileInfo(file).Length), token);
                }
                // Weighted at contentBytes + 1, this step covers the second half of the scale plus
                // the spare byte, so done ends equal to total.
                await CancellableFileHelper.CompressDirectoryAsync(staging, tempZip, options.EncryptionPassword, Step("Creating package...", contentBytes + 1), token);
                // With overwrite set to true, the move replaces any file already at savePath.
                File.Move(tempZip, savePath, true);
                progress.Report(("Export completed successfully!", 100));
            }
            finally
            {
                // Cleanup errors are swallowed so they cannot replace the export's own exception
                // or turn a finished export into a failure.
                try { if (Directory.Exists(staging)) Directory.Delete(staging, true); } catch { }
                try { if (File.Exists(tempZip)) File.Delete(tempZip); } catch { }
            }
        }

        /// <summary>
        /// Every agent with the servers it uses (environment values are never exported).
        /// </summary>
        private List<ExportedAgentDto> ExportAgents()
        {
            var servers = _mcpService.GetMCPServersList();
            // Servers are matched by id; ids with no matching server are dropped rather than
            // exported as null entries.
            return _mcpService.GetMCPAgentsList().Select(a => new ExportedAgentDto
            {
                Name = a.Name,
                Description = a.Description,
                SystemPrompt = a.SystemPrompt,
                RelatedServers = a.ServerIds.Select(id => servers.FirstOrDefault(s => s.Id == id)).Where(s => s != null)
                    .Select(s => new ExportedServerDto { Name = s!.Name, Type = s.Type, Command = s.Command, Url = s.Url, Args = s.Args, Env = string.Empty }).ToList()
            }).ToList();
        }
    }
}
