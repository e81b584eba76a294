/*
 * Writes diagnostic output into the application's base directory: timestamped lines appended to
 * debug_log.txt, a multi-line dump of one RAGFileItem, and a pretty-printed copy of a JSON text in
 * a named file. LogDebug and LogJsonToFileAsync catch their own errors, so a failed write does not
 * reach the caller.
 */
using AISuperBuild.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;

namespace AISuperBuild.Helpers
{
    /// <summary>
    /// Standard logging helper for the application.
    /// </summary>
    public static class LogHelper
    {
        /// <summary>
        /// Write standard debug info to file.
        /// </summary>
        public static void LogDebug(string message)
        {
            try
            {
                // The timestamp holds only the time of day to the millisecond, so lines from
                // different days are not told apart by date.
                string logFilePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "debug_log.txt");
                File.AppendAllText(logFilePath, $"{DateTime.Now:HH:mm:ss.fff} - {message}{Environment.NewLine}");
            }
            catch { /* Safe fail */ }
        }

        /// <summary>
        /// Log RAG File item details for debugging
        /// </summary>
        public static void LogRAGItemDetail(RAGFileItem item, int index)
        {
            // A null item is logged as such instead of throwing.
            if (item == null)
            {
                LogDebug($"[RAG Item #{index}] is null！");
                return;
            }

            // All lines are gathered first and written with one LogDebug call, so the block is
            // appended as a single timestamped entry.
            var sb = new StringBuilder();
            sb.AppendLine($"========== [RAG Item #{index} Information] ==========");
            sb.AppendLine($"Name          : '{item.Name}'");
            sb.AppendLine($"Path (Raw)    : '{item.Path}'");
            sb.AppendLine($"Status        : {item.Status}");
            sb.AppendLine($"Size (String) : {item.Size}");
            sb.AppendLine($"Type          : {item.Type}");
            sb.AppendLine($"DateAdded     : {item.DateAdded}");
            sb.AppendLine($"IsSelected    : {item.IsSelected}");
            sb.AppendLine($"UploadProgress: {item.UploadProgress}");

            // Check file and log errors
            bool exists = File.Exists(item.Path);
            // File.Exists returns false for a null, empty or inaccessible path instead of
            // throwing, which shows whether the raw stored path still resolves.
            sb.AppendLine($"[Check] File.Exists : {exists}");
            sb.AppendLine($"================================================");

            LogDebug(sb.ToString());
        }

        /// <summary>
        /// Write the JSON indented to a file for debugging
        /// </summary>
        public static async Task LogJsonToFileAsync(string jsonString, string fileName)
        {
            try
            {
                // JObject.Parse accepts only a top-level JSON object; an array or invalid text
                // throws, which is caught below and only logged.
                var parsedJson = JObject.Parse(jsonString);
                string debugString = parsedJson.ToString(Formatting.Indented);

                string baseDirectory = AppDomain.CurrentDomain.BaseDirectory;
                string debugFilePath = Path.Combine(baseDirectory, fileName);

                // Any existing file with this name is overwritten.
                await File.WriteAllTextAsync(debugFilePath, debugString);
                LogDebug($"[LogHelper] Debug config successfully written to: {debugFilePath}");
            }
            catch (Exception ex)
            {
                LogDebug($"[LogHelper] Failed to write debug config file '{fileName}': {ex.Message}");
            }
        }
    }
}
