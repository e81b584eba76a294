/*
 * Runs one evaluation of a QA spreadsheet. Process checks the dataset and the reference files at
 * once, then hands off to a background task. That task writes a JSON job, starts the external
 * engine command, and turns the engine's result sheet into a score and a JSON report. Status,
 * score, comment index, error code and report are volatile, because other threads read them
 * through the getters while the background task writes them. One lock orders cancellation against
 * engine start and the final status, and Finish lets only the first outcome replace processing.
 */
using System.Diagnostics;
using System.Text.Json;
using AISuperBuildService.Global;
using AISuperBuildService.Utils;
using NPOI.SS.UserModel;

namespace AISuperBuildService.Controller
{
    /// <summary>
    /// One evaluation task: Process checks the request and the QA file, then runs the evaluation
    /// engine in the background. The status goes processing -> completed | failed | cancelled.
    /// </summary>
    public class EvaluateController
    {
        // One QA row; the public names are the report's JSON keys.
        public class EvaluateQA
        {
            /// <summary>
            /// These lowercase names are written unchanged into both the job file and the report.
            /// </summary>
            public string question { get; set; } = "";
            public string originQuestion { get; set; } = "";
            public string answer { get; set; } = "";
            public string answer_content { get; set; } = "";
            public string reference { get; set; } = "";
            public int qa_score { get; set; }
        }

        // QA file columns (header row, any case).
        private static readonly string[] Columns = { "question", "a", "b", "c", "d", "answer", "reference" };

        private readonly object _lock = new();
        /// <summary>
        /// A local timestamp down to milliseconds; it also names the temporary work folder.
        /// </summary>
        private readonly string _id = DateTime.Now.ToString("yyyyMMddHHmmssfff");
        private volatile string _status = BackendState.TaskStatus.processing.ToString();
        /// <summary>
        /// Score and comment index stay -1 until scoring succeeds.
        /// </summary>
        private volatile int _score = -1;
        private volatile int _commentIndex = -1;
        private volatile int _errorCode;
        private volatile string _report = "";
        private EvaluateProcessRequest _request;
        private List<EvaluateQA> _qaList;
        private System.Diagnostics.Process _engine;

        public string GetId() => _id;
        public string GetStatus() => _status;
        public int GetScore() => _score;
        public int GetCommentIndex() => _commentIndex;
        public int GetErrorCode() => _errorCode;
        public string GetReport() => _report;

        /// <summary>
        /// Returns 0 once the background run starts. Otherwise it marks the task failed and returns
        /// the code, and any exception while reading gives 9002.
        /// </summary>
        public int Process(EvaluateProcessRequest request)
        {
            int code;
            try
            {
                _request = request;
                code = ReadDataset();
            }
            catch (Exception)
            {
                code = 9002;
            }
            if (code != 0)
            {
                return Finish(BackendState.TaskStatus.failed, code);
            }
            // Not awaited: callers follow progress through GetStatus and the other getters.
            Task.Run(Run);
            return 0;
        }

        public void CancelTask(string id)
        {
            lock (_lock)
            {
                // Other ids and tasks that have already finished are ignored.
                if (id != _id || _status != BackendState.TaskStatus.processing.ToString()) return;
                _status = BackendState.TaskStatus.cancelled.ToString();
                // Kill(true) ends the engine's process tree. If no engine has started yet, _engine
                // is null, and RunEngine's locked status check then declines to start one.
                try { _engine?.Kill(true); } catch (InvalidOperationException) { }
            }
        }

        // Checks the dataset path, the reference files and the QA rows; fills _qaList.
        private int ReadDataset()
        {
            string ext = Path.GetExtension(_request.Dataset).ToLowerInvariant();
            // A missing dataset or one that isn't .xlsx or .xls gives 2004.
            if (!File.Exists(_request.Dataset) || (ext != ".xlsx" && ext != ".xls")) return 2004;
            foreach (var file in _request.Reference)
            {
                if (!File.Exists(file)) return 2002;
                // A missing reference file gives 2002, and one that exists but can't be opened for
                // reading gives 2001.
                try { using var fs = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read); }
                catch (IOException) { return 2001; }
            }

            IWorkbook workbook;
            try
            {
                using var fs = new FileStream(_request.Dataset, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                workbook = WorkbookFactory.Create(fs);
            }
            catch (Exception)
            {
                return 2005;
            }
            ISheet sheet = workbook.GetSheetAt(0);
            var formatter = new DataFormatter();
            IRow header = sheet.GetRow(0);
            var col = new Dictionary<string, int>();
            // Header names are trimmed and lowercased, and the first of any duplicates wins. A
            // missing header row leaves the map empty, which gives 2005.
            for (int i = 0; header != null && i < header.LastCellNum; i++)
            {
                col.TryAdd(formatter.FormatCellValue(header.GetCell(i)).Trim().ToLowerInvariant(), i);
            }
            if (Columns.Any(c => !col.ContainsKey(c))) return 2005;

            _qaList = new List<EvaluateQA>();
            // Data starts on the second row, and LastRowNum is inclusive.
            for (int r = 1; r <= sheet.LastRowNum; r++)
            {
                IRow row = sheet.GetRow(r);
                var v = Columns.ToDictionary(c => c, c => row == null ? "" : formatter.FormatCellValue(row.GetCell(col[c])).Trim());
                // A missing row reads as all empty and is skipped like a blank one.
                if (v.Values.All(s => s == "")) continue;
                // The reference is optional; the question, the four options and the answer are not.
                if (Columns.SkipLast(1).Any(c => v[c] == "")) return 2006;
                string answer = v["answer"].ToUpperInvariant();
                // Example: an answer cell " b " becomes "B" and passes, while "AB" or "E" gives
                // 2007.
                if (answer.Length != 1 || !"ABCD".Contains(answer)) return 2007;

                string reference = v["reference"];
                if (reference != "" && _request.Reference.Count > 0)
                {
                    // Example: the cell "Manual.PDF" resolves to the request's full path
                    // "docs/manual.pdf" by case-insensitive file name, and no match gives 2003.
                    // When the request lists no reference files, the cell text is kept as it is.
                    reference = _request.Reference.FirstOrDefault(f => string.Equals(Path.GetFileName(f), Path.GetFileName(reference), StringComparison.OrdinalIgnoreCase));
                    if (reference == null) return 2003;
                }
                _qaList.Add(new EvaluateQA
                {
                    question = $"{v["question"]}\nA. {v["a"]}\nB. {v["b"]}\nC. {v["c"]}\nD. {v["d"]}",
                    originQuestion = v["question"],
                    answer = answer,
                    answer_content = v[answer.ToLowerInvariant()],
                    reference = reference
                });
            }
            // An empty list gives 2006, which also keeps Score's division by the QA count nonzero.
            return _qaList.Count == 0 ? 2006 : 0;
        }

        // Background part in a work folder that is removed afterwards (the job holds the API key).
        private void Run()
        {
            // The work folder is removed in finally, even after a failure or a cancellation.
            string dir = Path.Combine(Path.GetTempPath(), "AISuperBuildService", _id);
            try { RunEngine(dir); }
            finally { try { Directory.Delete(dir, true); } catch (IOException) { } }
        }

        // Writes the job, runs the engine and scores its result sheet.
        private void RunEngine(string dir)
        {
            string job = Path.Combine(dir, "job.json");
            string result = Path.Combine(dir, "result.xlsx");
            // "briveria" picks the simple multiple-choice scoring, and any other method takes the
            // advanced metrics path.
            bool simple = _request.Method == "briveria";
            try
            {
                Directory.CreateDirectory(dir);
                // The job carries the OpenAI settings, including the API key, and the full QA
                // list.
                File.WriteAllText(job, JsonSerializer.Serialize(new
                {
                    method = _request.Method,
                    llm = _request.Llm,
                    embedding = _request.Embedding,
                    reranker = _request.Reranker,
                    openai_api_type = _request.OpenaiApiType,
                    openai_endpoint = _request.OpenaiEndpoint,
                    openai_api_key = _request.OpenaiApiKey,
                    openai_model = _request.OpenaiModel,
                    openai_api_version = _request.OpenaiApiVersion,
                    test_mode = _request.TestMode,
                    qalist = _qaList
                }));
                string command = BackendState.EngineCommand.Trim();
                int space = command.IndexOf(' ');
                // The command is split at its first space. For example, "python engine.py" runs
                // "python" with arguments engine.py, then the quoted job path and the quoted
                // result path.
                var start = new ProcessStartInfo(space < 0 ? command : command[..space], $"{(space < 0 ? "" : command[(space + 1)..])} \"{job}\" \"{result}\"")
                {
                    WorkingDirectory = AppContext.BaseDirectory,
                    UseShellExecute = false
                };
                lock (_lock)
                {
                    // Checking under the lock used by CancelTask means a cancel either comes
                    // before the start, and no engine runs, or after it, and finds _engine set.
                    if (_status != BackendState.TaskStatus.processing.ToString()) return;
                    _engine = System.Diagnostics.Process.Start(start);
                }
            }
            catch (Exception)
            {
                // Any failure writing the job or starting the engine gives 9002.
                Finish(BackendState.TaskStatus.failed, 9002);
                return;
            }

            int code;
            try
            {
                _engine.WaitForExit();
                int exit = _engine.ExitCode;
                // Exit 0 goes to scoring, exits 1 to 9 map to 2001 to 2009 (exit 3 gives 2003),
                // and any other exit gives 2009. A killed engine also lands here, but Finish keeps
                // the cancelled status.
                code = exit == 0 ? Score(result, simple) : exit >= 1 && exit <= 9 ? 2000 + exit : 2009;
            }
            catch (Exception)
            {
                code = 2009;
            }
            Finish(code == 0 ? BackendState.TaskStatus.completed : BackendState.TaskStatus.failed, code);
        }

        // Sets score, comment index and report from the engine's result sheet; 2009 when unusable.
        private int Score(string result, bool simple)
        {
            int llmScore, ragScore;
            if (simple)
            {
                // The engine's chosen option is in column 4: 100 right, -1 wrong, 0 no answer.
                IWorkbook workbook;
                using (var fs = new FileStream(result, FileMode.Open, FileAccess.Read))
                {
                    workbook = WorkbookFactory.Create(fs);
                }
                ISheet sheet = workbook.GetSheetAt(0);
                for (int i = 0; i < _qaList.Count; i++)
                {
                    // Sheet row i + 1 is read for QA item i, since the first row is the header.
                    string choice = sheet.GetRow(i + 1)?.GetCell(4)?.ToString().Trim() ?? "";
                    _qaList[i].qa_score = choice == _qaList[i].answer ? 100 : choice.Length == 1 && "ABCD".Contains(choice) ? -1 : 0;
                }
                // Example: 7 of 10 right gives Round(70.0) = 70, and ReadDataset guarantees the
                // count is at least 1.
                llmScore = (int)Math.Round(100.0 * _qaList.Count(q => q.qa_score == 100) / _qaList.Count);
                ragScore = 0;
            }
            else
            {
                var r = ResultManager.ModifyExcel(result, _qaList);
                // Example: accuracy 0.8 and faithfulness 0.6 give 0.7, so the LLM score is 70. A
                // NaN metric makes the whole result unusable.
                double llm = (r.accuracy_by_answer + r.faithfulness_by_answer) / 2;
                double rag = (r.recall_by_content + r.recall_by_token) / 2;
                if (double.IsNaN(llm) || double.IsNaN(rag)) return 2009;
                llmScore = (int)Math.Round(llm * 100);
                ragScore = (int)Math.Round(rag * 100);
            }
            // Example: LLM 70 and RAG 50 give a score of 60 and a comment index of 1. The simple
            // method uses the LLM score alone, since its RAG score is 0.
            int score = simple ? llmScore : (int)Math.Round((llmScore + ragScore) / 2.0);
            // 0 both weak, 1 generation strong, 2 retrieval strong, 3 both strong.
            int commentIndex = (llmScore >= 60 ? 1 : 0) + (ragScore >= 60 ? 2 : 0);
            _report = JsonSerializer.Serialize(new
            {
                id = _id,
                score,
                comment_index = commentIndex,
                method = simple ? "briveria" : "advanced",
                llm_score = llmScore,
                rag_score = ragScore,
                llm = _request.Llm,
                embedding = _request.Embedding,
                reranker = _request.Reranker,
                qalist = _qaList
            });
            // The score fields are set only after the report is built, so a failed serialization
            // leaves them at -1.
            _score = score;
            _commentIndex = commentIndex;
            return 0;
        }

        // Ends the task unless it was cancelled meanwhile; returns the code.
        private int Finish(BackendState.TaskStatus status, int code)
        {
            lock (_lock)
            {
                // Only the first outcome counts: a cancelled or already-finished task keeps its
                // status and error code.
                if (_status == BackendState.TaskStatus.processing.ToString())
                {
                    _errorCode = code;
                    _status = status.ToString();
                }
            }
            return code;
        }
    }
}
