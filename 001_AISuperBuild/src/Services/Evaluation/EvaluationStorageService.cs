/*
 * Stores evaluation reports as indented JSON files named evaluate_<id>.json in a report folder,
 * which the constructor creates if it is absent. SaveEvaluationResult stamps the JSON from the
 * evaluation service with a new id from GenerateDailySequenceId, a description and a timestamp
 * before writing it. The read methods turn those files back into EvaluationJsonData. Each
 * per-report method locates its file through GetFilePath, and an id with no file gets null or a
 * silent return.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using AISuperBuild.Helpers;
using AISuperBuild.Models;

namespace AISuperBuild.Services.Evaluation;

/// <summary>
/// 評測結果存檔/讀檔服務實作
/// </summary>
public class EvaluationStorageService : IEvaluationStorageService
{
    private readonly string _folderPath;

    public EvaluationStorageService()
    {
        _folderPath = PathHelper.GetEvaluateReportPath();
        if (!Directory.Exists(_folderPath))
        {
            Directory.CreateDirectory(_folderPath);
        }
    }

    /// <summary>
    /// The id goes into the file name unchanged, so an id of the form yyMMdd001 maps to
    /// evaluate_yyMMdd001.json, the pattern the scans below search for.
    /// </summary>
    private string GetFilePath(string id)
    {
        return Path.Combine(_folderPath, $"evaluate_{id}.json");
    }

    public IEnumerable<EvaluationJsonData> GetAllEvaluations()
    {
        var result = new List<EvaluationJsonData>();
        // The folder may have been removed since construction; an empty list is returned instead
        // of letting GetFiles throw.
        if (!Directory.Exists(_folderPath))
            return result;

        var files = Directory.GetFiles(_folderPath, "evaluate_*.json");
        // Case-insensitive matching lets the lowercase keys written by SaveEvaluationResult bind
        // to properties whose names differ only in case.
        var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };

        foreach (var file in files)
        {
            try
            {
                var json = File.ReadAllText(file);
                var data = JsonSerializer.Deserialize<EvaluationJsonData>(json, options);
                if (data != null)
                {
                    result.Add(data);
                }
            }
            catch
            {
                // Ignore corrupted files
            }
        }
        
        // Largest Id first; for ids made of yyMMdd plus a sequence number this puts the newest
        // report on top.
        return result.OrderByDescending(x => x.Id);
    }

    /// <summary>
    /// Null covers a missing file, a read or deserialization error, and a file holding the JSON
    /// literal null.
    /// </summary>
    public EvaluationJsonData? GetEvaluationById(string id)
    {
        var filePath = GetFilePath(id);
        if (!File.Exists(filePath))
            return null;

        try
        {
            var json = File.ReadAllText(filePath);
            var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
            var data = JsonSerializer.Deserialize<EvaluationJsonData>(json, options);
            return data;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Returns the new id on success; on a parse error, a non-object root or a failed write it
    /// returns originalId instead.
    /// </summary>
    public string SaveEvaluationResult(string originalId, string serviceJson, string description)
    {
        // 需要根據格式 yyMMdd+流水號 注入新的 ID, date 和 description
        
        try
        {
            var newId = GenerateDailySequenceId();
            var date = DateTime.Now.ToString("yyyy/MM/dd HH:mm");

            // The JSON text null parses to a null node, which becomes an empty object, so the
            // saved file then holds only id, description and date.
            var node = JsonNode.Parse(serviceJson) ?? new JsonObject();
            if (node is JsonObject jsonObj)
            {
                jsonObj["id"] = newId;
                jsonObj["description"] = description ?? "";
                jsonObj["date"] = date;
                
                var options = new JsonSerializerOptions { WriteIndented = true };
                var newJson = jsonObj.ToJsonString(options);
                File.WriteAllText(GetFilePath(newId), newJson);
                return newId;
            }
        }
        catch (Exception)
        {
            // fallback
        }
        
        return originalId;
    }

    /// <summary>
    /// Scans today's files, takes the highest numeric suffix after yyMMdd and adds one. With
    /// evaluate_yyMMdd001 and evaluate_yyMMdd004 present, the maximum is 4 and the result is
    /// yyMMdd005; with none it is yyMMdd001.
    /// </summary>
    private string GenerateDailySequenceId()
    {
        try
        {
            string dateStr = DateTime.Now.ToString("yyMMdd");
            var files = Directory.GetFiles(_folderPath, $"evaluate_{dateStr}*.json");
            
            int maxSeq = 0;
            foreach (var file in files)
            {
                var fileName = Path.GetFileNameWithoutExtension(file).Replace("evaluate_", "");
                // Names with fewer than three characters after the date are skipped.
                if (fileName.Length >= dateStr.Length + 3)
                {
                    var seqStr = fileName.Substring(dateStr.Length);
                    if (int.TryParse(seqStr, out int seq) && seq > maxSeq)
                    {
                        maxSeq = seq;
                    }
                }
            }
            
            // D3 pads to at least three digits: 7 gives 007, and past 999 the suffix grows to four
            // digits.
            return $"{dateStr}{(maxSeq + 1):D3}";
        }
        catch 
        {
            // If the folder cannot be listed, a second-resolution timestamp id is used instead.
            return DateTime.Now.ToString("yyMMddHHmmss"); 
        }
    }

    public void UpdateDescription(string id, string newDescription)
    {
        var filePath = GetFilePath(id);
        if (!File.Exists(filePath))
            return;

        try
        {
            var json = File.ReadAllText(filePath);
            var node = JsonNode.Parse(json);
            // Files whose root is not a JSON object, or that fail to parse, are left as they are
            // without any error; a failed read or write is thrown to the caller.
            if (node is JsonObject jsonObj)
            {
                // A null newDescription converts to a null node, so the key is written as JSON
                // null.
                jsonObj["description"] = newDescription;
                var options = new JsonSerializerOptions { WriteIndented = true };
                File.WriteAllText(filePath, jsonObj.ToJsonString(options));
            }
        }
        catch (JsonException)
        {
        }
    }

    /// <summary>
    /// A missing file is a no-op; I/O errors from the delete reach the caller.
    /// </summary>
    public void DeleteEvaluation(string id)
    {
        var filePath = GetFilePath(id);
        if (File.Exists(filePath))
        {
            File.Delete(filePath);
        }
    }
}
