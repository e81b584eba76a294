using AISuperBuild.Models.Results;

namespace AISuperBuild.Services
{
    /// <summary>
    /// Writes a configuration package that IImportExecutionService reads back.
    /// </summary>
    public interface IExportExecutionService
    {
        Task ExecuteExportAsync(ExportOptionsResult options, string savePath, IProgress<(string message, int percent)> progress, CancellationToken token);
    }
}
