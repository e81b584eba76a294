/*
 * Stands in for the gRPC evaluation service, using simulated delays and in-memory state.
 * StartEvaluationAsync records a timestamp id and its start time in a static dictionary shared by
 * all instances. GetResultAsync reports Processing for the first two seconds and a random outcome
 * after that. CancelEvaluationAsync removes the entry, so later polls get NotFound. Entries are
 * not removed on completion, so each poll after two seconds draws a new random result, and two
 * polls of one id can disagree.
 */
using System.Threading.Tasks;
using AISuperBuildService;
using System;
using System.Collections.Concurrent;

namespace AISuperBuild.Services.Evaluation;

/// <summary>
/// 測試用評測服務，不依賴真實 Grpc 伺服器
/// </summary>
public class TestEvaluationService : IEvaluationService
{
    // 簡單的記憶體快取來模擬 "Processing" 與 "Completed" 的狀態轉移
    private static ConcurrentDictionary<string, DateTime> _mockTasks = new();

    public async Task<bool> CheckHealthAsync()
    {
        await Task.Delay(100);
        return true;
    }

    public async Task<EvaluateProcessReply> StartEvaluationAsync(EvaluateProcessRequest request)
    {
        await Task.Delay(500); // 模擬等待
        // Millisecond timestamp id; two starts in the same millisecond share an id, and the later
        // start time wins.
        var id = DateTime.Now.ToString("yyyyMMddHHmmssfff");
        _mockTasks[id] = DateTime.Now;

        return new EvaluateProcessReply
        {
            Id = id,
            Status = "Processing",
            ErrorCode = 0
        };
    }

    public async Task<EvaluateResultReply> GetResultAsync(string id)
    {
        await Task.Delay(200); // 模擬等待

        if (!_mockTasks.ContainsKey(id))
        {
            // Unknown ids and cancelled ids both end up here.
            return new EvaluateResultReply { Status = "NotFound", ErrorCode = 404 };
        }

        var startTime = _mockTasks[id];
        // 模擬：如果建立後超過 2 秒，交出「亂數化」結果
        if ((DateTime.Now - startTime).TotalSeconds > 2)
        {
            var rand = new Random();
            
            // 決定是成功還是錯誤 (各半機率)
            if (rand.NextDouble() < 0.5)
            {
                int[] mockErrorCodes = { 
                    2001, 2002, 2003, 2004, 2005, 2006, 2007, 2008, 2009,
                    9002, 9003, 9004
                };
                // Next(n) returns 0 to n-1, so each of the twelve listed codes is equally likely.
                int errorCode = mockErrorCodes[rand.Next(mockErrorCodes.Length)];
                
                return new EvaluateResultReply
                {
                    Status = "Failed",
                    Score = 0,
                    ErrorCode = errorCode,
                    Report = ""
                };
            }
            else
            {
                // Upper bounds are exclusive: score is 60 to 94, rag score 30 to 69, comment index
                // 0 to 3, and method is one of two values.
                int score = rand.Next(60, 95);
                int ragScore = rand.Next(30, 70);
                int commentIndex = rand.Next(0, 4);
                string method = rand.Next(0, 2) == 0 ? "briveria" : "advanced";
                
                // In this verbatim interpolated string, doubled braces and doubled quotes become
                // literal ones, and each doubled backslash stays as written, which is the JSON
                // escape for one backslash. The score is written again as llm_score, while the
                // question list and model paths are fixed.
                string reportJson = $@"
                        {{
                            ""id"": ""{id}"",
                            ""score"": {score},
                            ""comment_index"": {commentIndex},
                            ""method"": ""{method}"",
                            ""llm_score"": {score},
                            ""rag_score"": {ragScore},
                            ""llm"": ""C:\\ProgramData\\IntelAIA\\local_models\\Phi-4-mini-instruct"",
                            ""embedding"": ""C:\\ProgramData\\IntelAIA\\local_models\\bge-base-en-v1.5"",
                            ""reranker"": ""C:\\ProgramData\\IntelAIA\\local_models\\bge-reranker-base"",
                            ""qalist"": [
                                {{
                                    ""question"": ""Formatted Question 1"",
                                    ""originQuestion"": ""What is the maximum supported memory?"",
                                    ""answer"": ""C"",
                                    ""answer_content"": ""64 GB DDR4"",
                                    ""reference"": ""C:\\Docs\\SpecSheet.pdf"",
                                    ""qa_score"": 0
                                }},
                                {{
                                    ""question"": ""Formatted Question 2"",
                                    ""originQuestion"": ""Which OS is pre-installed?"",
                                    ""answer"": ""B"",
                                    ""answer_content"": ""Windows 11 Pro"",
                                    ""reference"": ""C:\\Docs\\UserGuide.pdf"",
                                    ""qa_score"": -1
                                }},
                                {{
                                    ""question"": ""Formatted Question 3"",
                                    ""originQuestion"": ""Does it support Thunderbolt?"",
                                    ""answer"": ""A"",
                                    ""answer_content"": ""Yes, 2 ports"",
                                    ""reference"": ""C:\\Docs\\Connectivity.pdf"",
                                    ""qa_score"": 1
                                }}
                            ]
                        }}";

                // Score and CommentIndex repeat the values embedded in the report.
                return new EvaluateResultReply
                {
                    Status = "Completed",
                    Score = score,
                    CommentIndex = commentIndex,
                    ErrorCode = 0,
                    Report = reportJson
                };
            }
        }

        // Reached while the task is less than two seconds old.
        return new EvaluateResultReply
        {
            Status = "Processing",
            Score = 0,
            ErrorCode = 0
        };
    }

    public async Task<EvaluateCancelReply> CancelEvaluationAsync(string id)
    {
        await Task.Delay(100);
        // TryRemove ignores unknown ids, so the reply says Cancelled whether or not the id
        // existed.
        _mockTasks.TryRemove(id, out _);
        return new EvaluateCancelReply
        {
            Status = "Cancelled",
            ErrorCode = 0
        };
    }
}
