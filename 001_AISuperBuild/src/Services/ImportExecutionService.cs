/*
 * Imports an exported zip package into the app in two calls: AnalyzeZipAsync extracts it to a new
 * temp folder and counts its assistants, models, knowledge-base files and MCP agents, and
 * ExecuteImportAsync takes that temp path with the chosen options and applies them. The import
 * stages local changes first and pushes an undo action onto a stack for each one. Backend work
 * runs only after all staging succeeds: model upload jobs, MCP agent import, knowledge-base
 * removal and upload, and the active model switch. Any exception, including cancellation, pops and
 * runs the undo actions. Setup mode defers MCP agents and knowledge-base uploads, which
 * ApplyPendingAsync applies later, and Cleanup deletes the temp folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using AISuperBuild.Models;
using AISuperBuild.Models.Results;
using AISuperBuild.Services.ClientService;
using AISuperBuild.Services.MCP;
using AISuperBuild.Services.ModelService;
using AISuperBuild.Services.RAG;
using AISuperBuild.Helpers;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ICSharpCode.SharpZipLib.Zip;
using AISuperBuild.Services.Model;

namespace AISuperBuild.Services
{
    /// <summary>
    /// Keeps no state between calls apart from the injected services. Each import keeps its
    /// progress counters, pending work and rollback stack as locals inside ExecuteImportAsync.
    /// </summary>
    public class ImportExecutionService : IImportExecutionService
    {
        /// <summary>
        /// Injected services for the local model list and placeholders, backend upload jobs, local
        /// knowledge-base file state, queued knowledge-base uploads, MCP agents, and the backend
        /// client used for file lists, removals and configuration.
        /// </summary>
        private readonly IModelService _modelService;
        private readonly IModelPipelineService _pipelineService;
        private readonly IRAGStateService _ragStateService;
        private readonly IRAGUploadService _uploadService;
        private readonly IMCPService _mcpService;
        private readonly IClient _clientService;

        public ImportExecutionService(
            IModelService modelService, 
            IModelPipelineService pipelineService, 
            IRAGStateService ragStateService,
            IRAGUploadService uploadService,
            IMCPService mcpService,
            IClient clientService)
        {
            _modelService = modelService;
            _pipelineService = pipelineService;
            _ragStateService = ragStateService;
            _uploadService = uploadService;
            _mcpService = mcpService;
            _clientService = clientService;
        }

        /// <summary>
        /// Returns true as soon as any entry is encrypted. A zip with no encrypted entries, a
        /// missing file, or a file SharpZipLib cannot open all give false, and the error is only
        /// logged. A false result therefore does not prove the file is a readable zip.
        /// </summary>
        public bool IsZipEncrypted(string zipPath)
        {
            try
            {
                using (var zip = new ICSharpCode.SharpZipLib.Zip.ZipFile(zipPath))
                {
                    foreach (ZipEntry entry in zip)
                    {
                        if (entry.IsCrypted) return true;
                    }
                }
            }
            catch (Exception ex)
            {
                LogHelper.LogDebug($"[ImportExec] Failed to check encryption: {ex.Message}");
            }
            return false;
        }

        /// <summary>
        /// The password is passed on to extraction. After success the returned TempPath stays on
        /// disk, and the caller owns it: it goes to ExecuteImportAsync and then to Cleanup. Each
        /// call uses a new GUID-named folder, so earlier analyses are never overwritten.
        /// </summary>
        public async Task<ImportAnalysisResult> AnalyzeZipAsync(string zipPath, string? password = null, CancellationToken token = default)
        {
            LogHelper.LogDebug($"[ImportExec] AnalyzeZipAsync started for: {zipPath}");
            
            // 1. Create temp directory
            string tempExtractPath = Path.Combine(Path.GetTempPath(), "AISuperBuild_Import_" + Guid.NewGuid().ToString());
            Directory.CreateDirectory(tempExtractPath);
            
            try
            {
                // 2. Extract
                await CancellableFileHelper.ExtractZipAsync(zipPath, tempExtractPath, password, null, token);

                // 3. Parse Metadata
                string configureDir = Path.Combine(tempExtractPath, "configure");
                bool appInfoExists = File.Exists(Path.Combine(configureDir, "app_info.json"));
                string assistantPath = Path.Combine(configureDir, "assistant.json");
                // assistant.json is looked for under configure/ first, then at the package root.
                // ExecuteImportAsync uses the same fallback, so the count and the import agree.
                if (!File.Exists(assistantPath)) assistantPath = Path.Combine(tempExtractPath, "assistant.json");
                bool assistantExists = File.Exists(assistantPath);
                
                int assistantCount = 0;
                if (assistantExists)
                {
                    try {
                        string json = await File.ReadAllTextAsync(assistantPath, token);
                        var jObj = JObject.Parse(json);
                        // The count is the number of top-level properties, one per assistant name.
                        // Unreadable JSON leaves HasAssistants true but the count at 0.
                        assistantCount = jObj.Count;
                    } catch { }
                }

                string modelDir = Path.Combine(tempExtractPath, "model");
                bool modelsExists = Directory.Exists(modelDir);
                int modelCount = 0;
                if (modelsExists)
                {
                    // Only zips one level down, in model/<type>/, are counted. Zips directly in
                    // model/ or deeper are ignored, which matches how ExecuteImportAsync builds
                    // its model tasks.
                    foreach (var dir in Directory.GetDirectories(modelDir))
                    {
                        modelCount += Directory.GetFiles(dir, "*.zip").Length;
                    }
                }

                string kbDir = Path.Combine(tempExtractPath, "knowledgebase");
                bool kbExists = Directory.Exists(kbDir);
                int kbCount = 0;
                if (kbExists)
                {
                    // Counts top-level files only; files in subfolders of knowledgebase/ are not
                    // included.
                    kbCount = Directory.GetFiles(kbDir).Length;
                }

                string mcpPath = Path.Combine(configureDir, "mcp_agent.json");
                bool mcpExists = File.Exists(mcpPath);
                int mcpCount = 0;
                if (mcpExists) {
                    try {
                        // The MCP count is the length of the exported agent list, read only from
                        // configure/ with no root fallback. A parse failure leaves it at 0 while
                        // HasMCPAgents stays true.
                        var agents = JsonConvert.DeserializeObject<List<AISuperBuild.DTOs.ExportedAgentDto>>(await File.ReadAllTextAsync(mcpPath, token));
                        if (agents != null) mcpCount = agents.Count;
                    } catch { }
                }

                return new ImportAnalysisResult
                {
                    TempPath = tempExtractPath,
                    HasAppInfo = appInfoExists,
                    HasAssistants = assistantExists,
                    HasModels = modelsExists,
                    HasKnowledgeBase = kbExists,
                    HasMCPAgents = mcpExists,
                    AssistantsCount = assistantCount,
                    ModelsCount = modelCount,
                    KnowledgeBaseCount = kbCount,
                    MCPAgentsCount = mcpCount
                };
            }
            catch (Exception)
            {
                // Extraction failure, cancellation, or an unguarded I/O error queues removal of
                // the half-filled temp folder before rethrowing, so the caller never receives a
                // TempPath to clean up.
                Cleanup(tempExtractPath); // Ensure temp is cleaned up on error / cancel
                throw;
            }
        }

        /// <summary>
        /// tempPath must be laid out as AnalyzeZipAsync leaves it. Returns per-category totals and
        /// added, updated and failed counts. A single model or knowledge-base file that fails is
        /// counted and skipped. Any other exception, or cancellation, rolls back everything staged
        /// and rethrows: cancellation as OperationCanceledException, anything else wrapped in a new
        /// Exception.
        /// </summary>
        public async Task<ImportSummary> ExecuteImportAsync(string tempPath, ImportOptions options, IProgress<(string Message, int Percent)> progress, CancellationToken token)
        {
            var summary = new ImportSummary();

            // Undo actions run newest first, so a later change is undone before the one it built
            // on. For example, a copied knowledge-base file is deleted before its backup is copied
            // back.
            var rollbackActions = new Stack<Action>();

            // Work gathered during staging and run only in the commit phase, after every local
            // step has succeeded.
            var pendingModelUploads = new List<(ModelItem Item, string UploadPath, string ModelType)>();
            var pendingKbUploads = new List<RAGFileItem>();
            var pendingKbDeletions = new List<string>();
            JToken? assistantToSync = null;
            Func<Task>? importMcpAgentsAsync = null;

            string appDir = PathHelper.GetAppFolderPath();
            string stagingDir = Path.Combine(appDir, "model_staging");
            
            // 0. Blind Cleanup: Clear staging directory at the start of every import task
            EnsureCleanStagingDirectory(stagingDir);

            string configureDir = Path.Combine(tempPath, "configure");
            string modelDir = Path.Combine(tempPath, "model");
            string kbDir = Path.Combine(tempPath, "knowledgebase");

            // Progress is measured in weight units: 1 for the assistant file, per-megabyte weights
            // for models and knowledge-base files, 1 for MCP agents and 5 for the commit.
            // currentWeight grows only when a step finishes.
            double totalWeight = 0;
            double currentWeight = 0;
            string _currentMessage = "";

            void ReportProgress(string msg)
            {
                _currentMessage = msg;
                // Example: totalWeight 120 and currentWeight 60 give 50. The value is clamped to
                // 99, so 100 is sent only at the very end.
                int percent = totalWeight > 0 ? (int)((currentWeight / totalWeight) * 100) : 100;
                if (percent > 99) percent = 99; // Keep at 99 until complete
                progress.Report((msg, percent));
            }

            void IncrementProgress(double stepWeight)
            {
                currentWeight += stepWeight;
            }

            // Builds a progress sink for one step. It adds the reported value times stepWeight to
            // the finished weight, so the value is used as a fraction of the step. Example:
            // totalWeight 200, currentWeight 40, stepWeight 50 and a report of 0.5 give (40 + 25)
            // / 200 = 32 percent. It reuses the last ReportProgress message.
            var subProgress = (double stepWeight) =>
            {
                return new Progress<double>(subPercent =>
                {
                    double pageCurrent = currentWeight + (subPercent * stepWeight);
                    double pagePercent = totalWeight > 0 ? (pageCurrent / totalWeight) * 100 : 100;
                    if (pagePercent > 99) pagePercent = 99;
                    progress.Report((_currentMessage, (int)pagePercent));
                });
            };

            // Setup work items and calculate total weight
            string assistantPath = Path.Combine(configureDir, "assistant.json");
            if (!File.Exists(assistantPath)) assistantPath = Path.Combine(tempPath, "assistant.json");

            // Assistants are imported only when the option is on and the file exists at one of the
            // two locations.
            bool hasAssistantToImport = options.ImportAssistants && File.Exists(assistantPath);
            if (hasAssistantToImport) totalWeight += 1; // 1 Base Unit

            List<(string ZipPath, string ModelName)> modelTasks = new List<(string, string)>();
            Dictionary<string, double> modelWeights = new Dictionary<string, double>();
            if (options.ImportModels && Directory.Exists(modelDir))
            {
                foreach (var typeDir in Directory.GetDirectories(modelDir))
                {
                    string type = Path.GetFileName(typeDir);
                    foreach (var zipFile in Directory.GetFiles(typeDir, "*.zip"))
                    {
                        modelTasks.Add((zipFile, type));
                        long size = new FileInfo(zipFile).Length;
                        // Each model zip weighs its size in megabytes, with a minimum of 10 so
                        // small models still move the bar: a 3 MB zip weighs 10, a 250 MB zip
                        // weighs 250. The folder name, such as chat_model, travels with the zip as
                        // its model type.
                        double weight = Math.Max(10.0, (double)size / (1024 * 1024)); // 1MB = 1 weight
                        modelWeights[zipFile] = weight;
                        totalWeight += weight;
                    }
                }
            }

            List<string> kbFiles = new List<string>();
            Dictionary<string, double> kbWeights = new Dictionary<string, double>();
            if (options.ImportKnowledgeBase && Directory.Exists(kbDir))
            {
                kbFiles = Directory.GetFiles(kbDir).ToList();
                foreach (var file in kbFiles)
                {
                    long size = new FileInfo(file).Length;
                    // Knowledge-base files weigh at least 1: a 200 KB file weighs 1, a 4 MB file
                    // weighs 4.
                    double weight = Math.Max(1.0, (double)size / (1024 * 1024)); // 1MB = 1 weight
                    kbWeights[file] = weight;
                    totalWeight += weight;
                }
            }

            string mcpSourcePath = Path.Combine(configureDir, "mcp_agent.json");
            bool hasMcpToImport = options.ImportMCPAgents && File.Exists(mcpSourcePath);
            int mcpAgentCount = 0;
            if (hasMcpToImport)
            {
                try
                {
                    string exportedJson = await File.ReadAllTextAsync(mcpSourcePath, token);
                    var exportedAgents = JsonConvert.DeserializeObject<List<AISuperBuild.DTOs.ExportedAgentDto>>(exportedJson);
                    // The agent count is read now for the summary total. A parse failure leaves it
                    // at 0, but the MCP step still runs and still weighs 1.
                    if (exportedAgents != null) mcpAgentCount = exportedAgents.Count;
                } catch { }
                
                totalWeight += 1; // MCP Base Unit
            }

            // Five fixed units are reserved for the commit phase, so the bar still has room to
            // move after staging ends.
            totalWeight += 5; // Commit Base Unit (~5 weight units for RAG/Assistant switch)
            LogHelper.LogDebug($"[ImportExec] Total Weight Calculated: {totalWeight:F2}");

            // Everything from here to the final report, including the commit phase, is covered by
            // the rollback handler below.
            try
            {
                // --- PHASE 2: Staging ---

                // 2.1 Preferences
                string appInfoFilePath = Path.Combine(configureDir, "app_info.json");
                if (File.Exists(appInfoFilePath))
                {
                    try
                    {
                        string appInfoJson = await File.ReadAllTextAsync(appInfoFilePath, token);
                    }
                    catch { }
                }

                // 2.2 Assistants
                if (hasAssistantToImport)
                {
                    summary.Assistants.Total = 1;
                    ReportProgress("Importing Assistant Configurations...");
                    
                    token.ThrowIfCancellationRequested();

                    string json = await File.ReadAllTextAsync(assistantPath, token);
                    JObject importJson = JObject.Parse(json);
                    // Total becomes the number of assistants in the file. It is lowered below for
                    // each assistant that is skipped.
                    summary.Assistants.Total = importJson.Count; // Update with actual count
                    
                    // Backup & Merge
                    string targetPath = PathHelper.GetAssistantsConfigPath();
                    string backupPath = targetPath + ".bak";
                    bool targetExists = File.Exists(targetPath);
                    JObject targetJson = new JObject();
                    
                    // An existing config is copied to .bak and restored on rollback. If no config
                    // existed, rollback deletes whatever this import writes. Either way, the undo
                    // action is pushed before the file is overwritten.
                    if (targetExists)
                    {
                        File.Copy(targetPath, backupPath, true);
                        rollbackActions.Push(() => {
                            if (File.Exists(backupPath)) {
                                File.Copy(backupPath, targetPath, true);
                                File.Delete(backupPath);
                            }
                        });
                        string currentTargetContent = await File.ReadAllTextAsync(targetPath, token);
                        // An empty or whitespace-only existing config is treated as an empty
                        // object, not as a parse error.
                        if (!string.IsNullOrWhiteSpace(currentTargetContent))
                        {
                            targetJson = JObject.Parse(currentTargetContent);
                        }
                    }
                    else
                    {
                        rollbackActions.Push(() => {
                            if (File.Exists(targetPath)) File.Delete(targetPath);
                        });
                    }
                    
                    int addedCount = 0;
                    int updatedCount = 0;
                    foreach (var prop in importJson.Properties())
                    {
                        // Outside setup mode, an existing Default assistant is kept as it is and
                        // left out of the total. In setup mode, or when the target has no Default,
                        // the imported one is written. Every other name is added, or overwrites
                        // the entry of the same name and counts as updated.
                        if (!options.IsSetupMode && prop.Name == "Default" && targetJson.ContainsKey("Default"))
                        {
                            summary.Assistants.Total--;
                            continue; 
                        }

                        if (targetJson.ContainsKey(prop.Name)) updatedCount++;
                        else addedCount++;

                        targetJson[prop.Name] = prop.Value;
                    }
                    // The merged config is written before the models are staged, so later failures
                    // rely on the rollback action above to undo it.
                    await File.WriteAllTextAsync(targetPath, targetJson.ToString(Formatting.Indented), token);
                    summary.Assistants.Added = addedCount;
                    summary.Assistants.Updated = updatedCount;

                    if (options.IsSetupMode)
                    {
                        // Only in setup mode is an assistant picked to drive the active model
                        // switch: the Default entry, else the first assistant in the file, else
                        // none.
                        assistantToSync = importJson["Default"] ?? importJson.Properties().FirstOrDefault()?.Value;
                    }
                    
                    IncrementProgress(1);
                }

                // 2.3 Models
                summary.Models.Total = modelTasks.Count;
                int modelIdx = 0;
                foreach (var modelTask in modelTasks)
                {
                    token.ThrowIfCancellationRequested();
                    modelIdx++;
                    string name = Path.GetFileNameWithoutExtension(modelTask.ZipPath);
                    ReportProgress($"Importing Models: {name} ({modelIdx}/{modelTasks.Count})");
                    
                    // Falls back to the minimum model weight if the zip has no recorded weight.
                    double myModelWeight = modelWeights.ContainsKey(modelTask.ZipPath) ? modelWeights[modelTask.ZipPath] : 10.0;
                    
                    try
                    {
                        // Each model is extracted into model_staging and registered locally as a
                        // placeholder; its upload is only queued in pendingModelUploads. A model
                        // that fails here is counted as failed and the loop continues, but
                        // cancellation propagates to the rollback handler.
                        var result = await ProcessModelZipAsync(modelTask.ZipPath, name, modelTask.ModelName, subProgress(myModelWeight), token, rollbackActions, appDir);
                        if (result.IsUpdate) summary.Models.Updated++;
                        else summary.Models.Added++;

                        pendingModelUploads.Add((result.Item, result.UploadPath, result.ModelType));
                    }
                    catch (OperationCanceledException) { throw; }
                    catch (Exception ex)
                    {
                        LogHelper.LogDebug($"[ImportExec] Failed to process model '{name}': {ex.Message}");
                        summary.Models.Failed++;
                    }
                    finally
                    {
                        // Weight is added in finally, so the bar advances the same way whether the
                        // model succeeded or failed.
                        IncrementProgress(myModelWeight);
                    }
                }

                // 2.4 Knowledge Base
                if (kbFiles.Any())
                {
                    summary.KnowledgeBase.Total = kbFiles.Count;
                    string appKbPath = Path.Combine(appDir, "knowledgebase");
                    Directory.CreateDirectory(appKbPath);

                    List<RAGFileItem>? backendFiles = null;
                    if (!options.IsSetupMode)
                    {
                        // Outside setup mode, the backend file list is fetched once. If that call
                        // fails, the list stays null and no backend removals are planned.
                        try { backendFiles = await _clientService.GetFileListAsync(); } catch {}
                    }

                    int kbIdx = 0;
                    foreach (var srcFilePath in kbFiles)
                    {
                        token.ThrowIfCancellationRequested();
                        kbIdx++;
                        string fileName = Path.GetFileName(srcFilePath);
                        ReportProgress($"Importing Knowledge Base: {fileName} ({kbIdx}/{kbFiles.Count})");
                        string destPath = Path.Combine(appKbPath, fileName);

                        var existingFiles = _ragStateService.GetAllFiles();
                        // Added or updated is decided from the local knowledge-base state,
                        // comparing names and ignoring case, not from the backend list.
                        bool isKbUpdate = existingFiles != null && existingFiles.Any(f => string.Equals(f.Name, fileName, StringComparison.OrdinalIgnoreCase));

                        // Every backend file with the same name, in any folder, is queued once for
                        // removal in the commit phase, before the new copy is enqueued. Its key is
                        // Path joined with Name, or just Name when Path is empty.
                        if (!options.IsSetupMode && backendFiles != null)
                        {
                            var targets = backendFiles.Where(f => string.Equals(f.Name, fileName, StringComparison.OrdinalIgnoreCase));
                            foreach (var t in targets)
                            {
                                string relPath = string.IsNullOrEmpty(t.Path) ? t.Name : Path.Combine(t.Path, t.Name);
                                if (!pendingKbDeletions.Contains(relPath)) pendingKbDeletions.Add(relPath);
                            }
                        }

                        double myKbWeight = kbWeights.ContainsKey(srcFilePath) ? kbWeights[srcFilePath] : 1.0;

                        try
                        {
                            // A local file of the same name (from an earlier import) is backed up
                            // first, so rollback puts it back, also after a cancelled copy.
                            string kbBackupPath = Path.Combine(stagingDir, "kb_backup_" + fileName);
                            if (File.Exists(destPath)) {
                                File.Copy(destPath, kbBackupPath, true);
                                rollbackActions.Push(() => File.Copy(kbBackupPath, destPath, true));
                            }
                            await CancellableFileHelper.CopyFileAsync(srcFilePath, destPath, subProgress(myKbWeight), token);
                            // Pushed after the backup restore, so on rollback it runs first and
                            // the backup is copied back afterwards. For a file that had no earlier
                            // copy, this deletion is the only action.
                            rollbackActions.Push(() => {
                                if (File.Exists(destPath)) File.Delete(destPath);
                            });

                            // If the size cannot be read, it is shown as 0.
                            long size = 0; try { size = new FileInfo(destPath).Length; } catch {}

                            // The entry points at the copy in the app folder and is marked
                            // ReadyForUpload. It is added to the RAG state only in the commit
                            // phase.
                            pendingKbUploads.Add(new RAGFileItem
                            {
                                Name = Path.GetFileName(destPath),
                                Path = Path.GetDirectoryName(destPath) ?? string.Empty,
                                Type = Path.GetExtension(destPath).TrimStart('.').ToLower(),
                                Size = FormatHelper.FormatFileSize(size),
                                DateAdded = DateTime.Now,
                                Status = RAGFileStatus.ReadyForUpload,
                                UploadProgress = 0
                            });
                            
                            if (isKbUpdate) summary.KnowledgeBase.Updated++;
                            else summary.KnowledgeBase.Added++;
                        }
                        catch (OperationCanceledException) { throw; }
                        catch (Exception ex)
                        {
                            LogHelper.LogDebug($"[ImportExec] Failed to import KB file '{fileName}': {ex.Message}");
                            summary.KnowledgeBase.Failed++;
                        }
                        finally
                        {
                            IncrementProgress(myKbWeight);
                        }
                    }
                }

                // 2.5 MCP Agents
                if (hasMcpToImport)
                {
                    summary.MCPAgents.Total = mcpAgentCount;
                    
                    // Staged MCP configs go to import_pending/mcp_pending.json, where
                    // ApplyPendingAsync reads them later.
                    string stagedMcpPath = Path.Combine(appDir, "import_pending", "mcp_pending.json");
                    int addedMcp = 0;
                    int updatedMcp = 0;

                    // Count as Added or Updated purely for the summary report in UI
                    try
                    {
                        string json = await File.ReadAllTextAsync(mcpSourcePath, token);
                        var exported = JsonConvert.DeserializeObject<List<AISuperBuild.DTOs.ExportedAgentDto>>(json);
                        var existing = _mcpService.GetMCPAgentsList();
                        if (exported != null)
                        {
                            foreach (var agent in exported)
                            {
                                // An agent counts as updated when one with the same name, ignoring
                                // case, already exists. If counting throws, every agent is
                                // reported as added.
                                if (existing.Any(c => string.Equals(c.Name, agent.Name, StringComparison.OrdinalIgnoreCase))) updatedMcp++;
                                else addedMcp++;
                            }
                        }
                    } catch { addedMcp = mcpAgentCount; }

                    // In setup mode the agents are not imported now. Instead, the exported file is
                    // copied to the pending location, the previous pending file is backed up and
                    // restored on rollback, and the summary is flagged as pending.
                    if (options.IsSetupMode)
                    {
                        ReportProgress("Staging MCP Config...");
                        string backupMcpPath = stagedMcpPath + ".bak";
                        if (File.Exists(stagedMcpPath)) {
                            File.Copy(stagedMcpPath, backupMcpPath, true);
                            rollbackActions.Push(() => {
                                if (File.Exists(backupMcpPath)) {
                                    File.Copy(backupMcpPath, stagedMcpPath, true);
                                    File.Delete(backupMcpPath);
                                }
                            });
                        } else {
                            rollbackActions.Push(() => {
                                if (File.Exists(stagedMcpPath)) File.Delete(stagedMcpPath);
                            });
                        }

                        await CancellableFileHelper.CopyFileAsync(mcpSourcePath, stagedMcpPath, subProgress(1), token);
                        
                        summary.MCPAgents.Added = addedMcp;
                        summary.MCPAgents.Updated = updatedMcp;
                        summary.MCPAgents.IsPending = true;
                    }
                    else
                    {
                        string json = await File.ReadAllTextAsync(mcpSourcePath, token);
                        // A malformed file fails here, in staging. The agents and their servers
                        // have no rollback action, so they reach the backend only in the commit
                        // phase, after the model uploads.
                        JsonConvert.DeserializeObject<List<AISuperBuild.DTOs.ExportedAgentDto>>(json);
                        // The import itself is wrapped in a delegate that the commit phase runs
                        // after the model uploads. Its progress messages carry the agent name and
                        // the current share of the bar.
                        importMcpAgentsAsync = async () =>
                        {
                            var innerProgress = new Progress<(int current, int total, string agentName)>(status =>
                            {
                                int percent = totalWeight > 0 ? (int)((currentWeight / totalWeight) * 100) : 100;
                                if (percent > 99) percent = 99;
                                progress.Report(($"Importing MCP Agent: {status.agentName} ({status.current}/{status.total})...", percent));
                            });
                            int imported = await McpImportHelper.ImportMcpAgentsAsync(_mcpService, json, innerProgress, token);
                            // Agents that were not imported are taken from the added count first,
                            // then from the updated count. Example: 3 added and 2 updated, with 2
                            // of 5 imported, gives 3 failed, leaving 0 added and 2 updated.
                            int failed = mcpAgentCount - imported;
                        
                            int aLeft = addedMcp;
                            int uLeft = updatedMcp;
                            int pool = failed;
                            while (pool > 0)
                            {
                                if (aLeft > 0) { aLeft--; pool--; } 
                                else if (uLeft > 0) { uLeft--; pool--; } 
                                else break;
                            }
                        
                            summary.MCPAgents.Added = aLeft;
                            summary.MCPAgents.Updated = uLeft;
                            summary.MCPAgents.Failed = failed;
                        };
                    }

                    IncrementProgress(1);
                }
                
                // A cancellation after the last staging step still rolls everything back, before
                // any backend work starts.
                token.ThrowIfCancellationRequested();

                // --- PHASE 3: Commit ---
                LogHelper.LogDebug("[ImportExec] All staging successful. Committing background tasks...");
                ReportProgress("Finalizing import tasks...");
                
                var modelUploadTasks = new List<Task>();
                foreach (var uploadItem in pendingModelUploads)
                {
                    // We defer the upload execution to the End of the Import
                    var task = _pipelineService.CreateUploadJob(uploadItem.Item, uploadItem.UploadPath, uploadItem.ModelType, true);
                    modelUploadTasks.Add(task);
                }

                if (modelUploadTasks.Any())
                {
                    LogHelper.LogDebug($"[ImportExec] Waiting for {modelUploadTasks.Count} model upload jobs to complete...");
                    // Upload jobs run concurrently, and all must finish before MCP agents and
                    // knowledge-base files are touched. A failed job surfaces here and sends the
                    // import to rollback.
                    await Task.WhenAll(modelUploadTasks);
                    LogHelper.LogDebug("[ImportExec] All model upload jobs finished.");
                }

                // The delegate is set only outside setup mode, so MCP agents are imported here
                // only in that case.
                if (importMcpAgentsAsync != null) await importMcpAgentsAsync();
                
                if (pendingKbDeletions.Any())
                {
                    if (!options.IsSetupMode) {
                        // Backend removals run only outside setup mode. A failure here is ignored
                        // and does not trigger a rollback.
                        try { await _clientService.RemoveFilesAsync(pendingKbDeletions); } catch { }
                    }
                }

                if (pendingKbUploads.Any())
                {
                    // Files are always added to the local RAG state. They are queued for upload
                    // now only outside setup mode; otherwise they stay ReadyForUpload until
                    // ApplyPendingAsync runs.
                    _ragStateService.AddFiles(pendingKbUploads);
                    if (options.IsSetupMode)
                    {
                        summary.KnowledgeBase.IsPending = true;
                        LogHelper.LogDebug($"[ImportExec] Setup Mode detected. {pendingKbUploads.Count} files marked as Pending.");
                    }
                    else 
                    {
                        _uploadService.EnqueueFiles(pendingKbUploads);
                        LogHelper.LogDebug($"[ImportExec] Normal Mode. Enqueued {pendingKbUploads.Count} files for immediate upload.");
                    }
                }

                if (assistantToSync != null)
                {
                    // The result of the switch is not checked, so a failed switch does not fail
                    // the import.
                    await SetActiveModelAsync(assistantToSync);
                }

                // Clean up .bak files on success
                string targetPathBak = PathHelper.GetAssistantsConfigPath() + ".bak";
                // Backups are deleted only after every commit step has succeeded, because rollback
                // still needs them until then.
                if (File.Exists(targetPathBak)) File.Delete(targetPathBak);
                
                string mcpBak = Path.Combine(appDir, "import_pending", "mcp_pending.json.bak");
                if (File.Exists(mcpBak)) File.Delete(mcpBak);

                IncrementProgress(5); // Final Commit weight

                // This is the only place that reports 100 percent.
                progress.Report(("Import completed successfully!", 100));
                return summary;
            }
            catch (Exception ex)
            {
                LogHelper.LogDebug($"[ImportExec] Import aborted. Executing {rollbackActions.Count} rollback actions...");
                
                // Perform Rollback
                while(rollbackActions.Count > 0)
                {
                    // Each undo action runs in its own try, so one failing action does not stop
                    // the rest.
                    try { rollbackActions.Pop()(); } catch { }
                }

                if (ex is OperationCanceledException)
                {
                    LogHelper.LogDebug("[ImportExec] Import cancelled by user. State rolled back.");
                    throw; 
                }
                
                // Other failures are wrapped, with the original exception kept as InnerException.
                throw new Exception("Import failed and changes were rolled back.", ex);
            }
        }

        /// <summary>
        /// On each import task start, recursively delete everything in model_staging/ and its sub-directories.
        /// </summary>
        private void EnsureCleanStagingDirectory(string stagingDir)
        {
            try
            {
                // A missing folder is simply created. Failures are only logged, so the import
                // continues with whatever could not be deleted.
                if (!Directory.Exists(stagingDir))
                {
                    Directory.CreateDirectory(stagingDir);
                    return;
                }

                // 1. Delete subdirectories
                foreach (string dir in Directory.GetDirectories(stagingDir))
                {
                    Directory.Delete(dir, true);
                }

                // 2. Delete files in the root staging directory
                foreach (string file in Directory.GetFiles(stagingDir))
                {
                    File.Delete(file);
                }
                
                LogHelper.LogDebug($"[ImportExec] Successfully cleaned up previous staging directory: {stagingDir}");
            }
            catch (Exception ex)
            {
                LogHelper.LogDebug($"[ImportExec] Warning: Failed to clean staging directory '{stagingDir}': {ex.Message}");
            }
        }

        /// <summary>
        /// Clean up the temp directory when the user is done
        /// </summary>
        public void Cleanup(string tempPath)
        {
            // Returns at once. The deletion runs on a thread-pool task that is not awaited, so the
            // folder may still exist when the caller continues, and failures are only logged.
            if (string.IsNullOrEmpty(tempPath)) return;

            // Run cleanup in a background thread to avoid blocking the UI
            _ = Task.Run(() =>
            {
                try
                {
                    if (Directory.Exists(tempPath))
                    {
                        Directory.Delete(tempPath, true);
                        LogHelper.LogDebug($"[ImportExec] Cleanup successful in background: {tempPath}");
                    }
                }
                catch (Exception ex)
                {
                    LogHelper.LogDebug($"[ImportExec] Cleanup failed in background: {ex.Message}");
                }
            });
        }

        /// <summary>
        /// The MCP agents of import_pending\mcp_pending.json are imported (the file is removed
        /// after) and the knowledge-base files still ReadyForUpload are queued for upload.
        /// </summary>
        public async Task ApplyPendingAsync()
        {
            string pendingMcp = Path.Combine(PathHelper.GetAppFolderPath(), "import_pending", "mcp_pending.json");
            if (File.Exists(pendingMcp))
            {
                // If the agent import throws, the pending file is kept, because the delete runs
                // only after the import returns.
                int imported = await McpImportHelper.ImportMcpAgentsAsync(_mcpService, await File.ReadAllTextAsync(pendingMcp));
                LogHelper.LogDebug($"[ImportExec] Applied {imported} pending MCP agents.");
                File.Delete(pendingMcp);
            }
            // This picks up the files added in setup mode by ExecuteImportAsync, along with any
            // other local entry still marked ReadyForUpload.
            var pendingKb = _ragStateService.GetAllFiles().Where(f => f.Status == RAGFileStatus.ReadyForUpload).ToList();
            if (pendingKb.Any()) _uploadService.EnqueueFiles(pendingKb);
        }

        /// <summary>
        /// Stages one model zip: extracts it into model_staging/UploadStaging/&lt;name&gt;,
        /// registers a local placeholder, and returns whether the name already existed, the
        /// placeholder, the staged folder and the model type. Each step that changes state pushes
        /// its undo action onto the shared stack.
        /// </summary>
        private async Task<(bool IsUpdate, ModelItem Item, string UploadPath, string ModelType)> ProcessModelZipAsync(
            string zipFilePath, 
            string modelName, 
            string modelType, 
            IProgress<double> subProgress, 
            CancellationToken token,
            Stack<Action> rollbackActions,
            string appDir)
        {
            // 1. Determine if it is an update
            bool isUpdate = _modelService.GetAllModels().Any(m => 
                string.Equals(m.ModelInfo?.FullName, modelName, StringComparison.OrdinalIgnoreCase));

            // 2. Unpack to Staging subdirectory (model_staging/UploadStaging)
            string stagingDir = Path.Combine(appDir, "model_staging");
            string finalUploadPath = Path.Combine(stagingDir, "UploadStaging", modelName);
            // Extraction goes to a GUID-named sibling folder first, so only the moved contents end
            // up in the final folder.
            string tempExtractPath = Path.Combine(stagingDir, "UploadStaging", modelName + "_extract_" + Guid.NewGuid().ToString());

            try
            {
                // A leftover folder with the same model name is cleared before it is reused.
                if (Directory.Exists(finalUploadPath)) Directory.Delete(finalUploadPath, true);
                if (Directory.Exists(tempExtractPath)) Directory.Delete(tempExtractPath, true);

                Directory.CreateDirectory(finalUploadPath);
                rollbackActions.Push(() => { 
                    if (Directory.Exists(finalUploadPath)) Directory.Delete(finalUploadPath, true); 
                });

                Directory.CreateDirectory(tempExtractPath);
                await CancellableFileHelper.ExtractZipAsync(zipFilePath, tempExtractPath, null, subProgress, token);

                string[] extractedEntries = Directory.GetFileSystemEntries(tempExtractPath);
                // If the zip holds exactly one top-level folder, that folder's contents are used
                // instead. A zip holding mymodel/config.json and one holding config.json both
                // stage config.json directly in the final folder.
                string sourceDir = (extractedEntries.Length == 1 && Directory.Exists(extractedEntries[0]))
                    ? extractedEntries[0] : tempExtractPath;

                foreach (var file in Directory.GetFiles(sourceDir))
                {
                    token.ThrowIfCancellationRequested();
                    File.Move(file, Path.Combine(finalUploadPath, Path.GetFileName(file)));
                }
                foreach (var dir in Directory.GetDirectories(sourceDir))
                {
                    token.ThrowIfCancellationRequested();
                    Directory.Move(dir, Path.Combine(finalUploadPath, Path.GetFileName(dir)));
                }

                Directory.Delete(tempExtractPath, true); // Extraction complete, delete temp dir

                // 3. Create temporary model placeholder
                string validModelType = modelType == "Unknown" ? "chat_model" : modelType;
                // The status of an existing model is read before the placeholder is created, so
                // the rollback action has the earlier value.
                var priorStatus = _modelService.GetAllModels().FirstOrDefault(m => string.Equals(m.ModelInfo?.FullName, modelName, StringComparison.OrdinalIgnoreCase))?.Status;
                var newItem = _modelService.CreatePlaceholderModel(modelName, validModelType, finalUploadPath);
                rollbackActions.Push(() => {
                    try {
                        // A model that existed before the import gets its status back instead of being removed.
                        if (priorStatus.HasValue) newItem.Status = priorStatus.Value;
                        else _modelService.RemoveLocalModel(newItem);
                    } catch {}
                });

                return (isUpdate, newItem, finalUploadPath, validModelType);
            }
            catch (OperationCanceledException)
            {
                // On failure the extract folder is removed here. The final folder is left to the
                // rollback action already pushed.
                try { if (Directory.Exists(tempExtractPath)) Directory.Delete(tempExtractPath, true); } catch { }
                throw;
            }
            catch (Exception ex)
            {
                try { if (Directory.Exists(tempExtractPath)) Directory.Delete(tempExtractPath, true); } catch { }
                // Wrapped with the model name, so the caller's log message names the model.
                throw new Exception($"Failed to process model zip '{modelName}': {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Tells the backend which models the imported assistant uses. Returns false instead of
        /// throwing on any failure, including a config response that cannot be parsed.
        /// </summary>
        private async Task<bool> SetActiveModelAsync(JToken assistantConfig)
        {
            string llmSelection = assistantConfig.Value<string>("LlmSelection") ?? "";
            string embeddingSelection = assistantConfig.Value<string>("EmbeddingSelection") ?? "";
            string rerankerSelection = assistantConfig.Value<string>("RerankerSelection") ?? "";

            try
            {
                JObject? completeConfig = JObject.Parse(await _clientService.GetConfigAsync(""));
                // Known models come from ActiveAssistant.all_models in the backend config. If that
                // token is missing or is not an array, every selection is sent with only its name
                // and default type.
                var allModelsToken = completeConfig?.SelectToken("ActiveAssistant.all_models");
                var modelList = (allModelsToken != null && allModelsToken.Type == JTokenType.Array)
                    ? allModelsToken.ToObject<List<ModelInfo>>() ?? new List<ModelInfo>()
                    : new List<ModelInfo>();

                var modelsData = new List<Dictionary<string, object?>>();

                Dictionary<string, object?> GetModelInfoDict(string fullName, string defaultModelType)
                {
                    // Full names are matched ignoring case. An unknown name yields an entry with a
                    // null link, card and commit, and creator type import.
                    var found = modelList.FirstOrDefault(m => string.Equals(m.FullName, fullName, StringComparison.OrdinalIgnoreCase));
                    if (found != null)
                    {
                        return new Dictionary<string, object?>
                        {
                            { "short_name", found.ShortName },
                            { "full_name", found.FullName },
                            { "model_type", found.ModelType },
                            { "download_link", found.DownloadLink },
                            { "model_card", found.ModelCard },
                            { "commit_id", found.CommitId },
                            { "model_creator_type", found.ModelCreatorType }
                        };
                    }
                    return new Dictionary<string, object?>
                    {
                        { "short_name", null },
                        { "full_name", fullName },
                        { "model_type", defaultModelType },
                        { "download_link", null },
                        { "model_card", null },
                        { "commit_id", null },
                        { "model_creator_type", "import" }
                    };
                }

                // Entries are added in the order embedding, reranker, chat, and empty selections
                // are left out, so the list holds zero to three entries.
                if (!string.IsNullOrEmpty(embeddingSelection)) modelsData.Add(GetModelInfoDict(embeddingSelection, "embedding_model"));
                if (!string.IsNullOrEmpty(rerankerSelection)) modelsData.Add(GetModelInfoDict(rerankerSelection, "ranker_model"));
                if (!string.IsNullOrEmpty(llmSelection)) modelsData.Add(GetModelInfoDict(llmSelection, "chat_model"));

                var request = new SuperBuilderWinService.SetActiveAssistantRequest
                {
                    Assistant = "SA",
                    ModelsJson = JsonConvert.SerializeObject(modelsData)
                };

                var response = await _clientService.SetActiveAssistantAsync(request);
                return response.Success;
            }
            catch
            {
                return false;
            }
        }
    }
}
