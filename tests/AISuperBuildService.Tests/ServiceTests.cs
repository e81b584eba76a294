/*
 * Starts the built gRPC service as a child process on a free loopback port and drives it through
 * its client. The tests start an evaluation, poll its result, cancel it, and check the error codes
 * for unknown ids and bad QA workbooks. The Service helper owns the process and the channel, and
 * its constructor returns once the Health call answers ok. ServiceTests writes its xlsx inputs
 * into a temporary directory that it deletes in Dispose. One test instead calls ResultManager
 * directly, through the extern alias, on a workbook it builds by hand.
 */
extern alias service;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using AISuperBuildService;
using Google.Protobuf.WellKnownTypes;
using Grpc.Core;
using Grpc.Net.Client;
using NPOI.XSSF.UserModel;
using Xunit;
using EvaluateQA = service::AISuperBuildService.Controller.EvaluateController.EvaluateQA;
using ResultManager = service::AISuperBuildService.Utils.ResultManager;
using Client = AISuperBuildService.AISuperBuildService.AISuperBuildServiceClient;

namespace AISuperBuildServiceTests;

// The built service (with the engine stand-in) run as a process on a free 127.0.0.1 port.
sealed class Service : IDisposable
{
    private readonly Process _process;
    private readonly GrpcChannel _channel;
    public Client Client { get; }

    public Service()
    {
        // Binding port 0 lets the OS pick a free port. The listener is stopped at once so the
        // service can bind that port when it is passed in the Kestrel URL argument.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        string url = $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}";
        listener.Stop();
        _process = Process.Start(new ProcessStartInfo("dotnet", $"AISuperBuildService.dll --Kestrel:Endpoints:Http:Url={url}")
        {
            WorkingDirectory = AppContext.BaseDirectory,
            RedirectStandardOutput = true
        })!;
        // Reading stdout asynchronously keeps the redirected pipe drained, so the child does not
        // block while writing its output.
        _process.BeginOutputReadLine();
        _channel = GrpcChannel.ForAddress(url);
        Client = new Client(_channel);
        // Polls Health every 200 ms, and each call may take up to 2 seconds. An RpcException is
        // swallowed only while the 30-second deadline has not passed and the process is still
        // running; after that it escapes and the constructor throws.
        for (var deadline = DateTime.Now.AddSeconds(30); ; Thread.Sleep(200))
        {
            try
            {
                if (Client.Health(new Empty(), deadline: DateTime.UtcNow.AddSeconds(2)).Status == "ok") return;
            }
            catch (RpcException) when (DateTime.Now < deadline && !_process.HasExited) { }
        }
    }

    public EvaluateResultReply WaitForEnd(string id)
    {
        // Polls every 200 ms and returns the first reply whose status is not processing, so
        // completed, failed and cancelled all end the wait; after 30 seconds it throws
        // TimeoutException.
        for (var deadline = DateTime.Now.AddSeconds(30); DateTime.Now < deadline; Thread.Sleep(200))
        {
            var reply = Client.EvaluateResult(new EvaluateResultRequest { Id = id });
            if (reply.Status != "processing") return reply;
        }
        throw new TimeoutException();
    }

    public void Dispose()
    {
        _channel.Dispose();
        // Kill(true) ends the whole process tree, and WaitForExit makes sure the service has ended
        // before the test returns.
        _process.Kill(true);
        _process.WaitForExit();
    }
}

public class ServiceTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own temporary directory,
    /// which Dispose removes recursively.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("aisb-test").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>
    /// Writes the rows to the first sheet of a new workbook in the temp directory and overwrites
    /// any file of that name. A double becomes a numeric cell; any other value is cast to string,
    /// so a value of another type throws.
    /// </summary>
    private string WriteXlsx(string name, params object[][] rows)
    {
        var workbook = new XSSFWorkbook();
        var sheet = workbook.CreateSheet();
        for (int r = 0; r < rows.Length; r++)
        {
            var row = sheet.CreateRow(r);
            for (int c = 0; c < rows[r].Length; c++)
            {
                if (rows[r][c] is double d) row.CreateCell(c).SetCellValue(d);
                else row.CreateCell(c).SetCellValue((string)rows[r][c]);
            }
        }
        string path = Path.Combine(_dir, name);
        using (var fs = File.Create(path)) workbook.Write(fs);
        return path;
    }

    /// <summary>
    /// Seven columns: the question, four options, the answer letter and the reference file name;
    /// the bad-file test slices it to drop the Reference column.
    /// </summary>
    private static readonly string[] Header = { "Question", "A", "B", "C", "D", "Answer", "Reference" };

    private string WriteQa(params string[][] rows) => WriteXlsx("qa.xlsx", rows.Prepend(Header).ToArray());

    /// <summary>
    /// Builds a valid three-question request with two reference text files. The second answer is a
    /// lowercase b and the last row has an empty reference. Reference holds the full paths of both
    /// files, so index 1 is the os.txt path.
    /// </summary>
    private EvaluateProcessRequest AdvancedRequest()
    {
        string cpu = Path.Combine(_dir, "cpu.txt"), os = Path.Combine(_dir, "os.txt");
        File.WriteAllText(cpu, "The laptop has 32 GB of memory and a Core Ultra processor.");
        File.WriteAllText(os, "Windows 11 Pro comes pre-installed.");
        var request = new EvaluateProcessRequest
        {
            Method = "intel", Llm = "/models/llm", Embedding = "/models/emb", Reranker = "/models/rerank",
            Dataset = WriteQa(
                new[] { "How much memory does the laptop have?", "8 GB", "16 GB", "32 GB memory", "64 GB", "C", "cpu.txt" },
                new[] { "Which OS is pre-installed?", "Linux", "Windows 11 Pro", "macOS", "None", "b", "os.txt" },
                new[] { "What colour is the lid?", "Red", "The lid is blue", "Green", "Black", "A", "" }),
            OpenaiApiType = "openai", OpenaiApiKey = "key", OpenaiModel = "gpt"
        };
        request.Reference.Add(new[] { cpu, os });
        return request;
    }

    /// <summary>
    /// Each case gives the method, the method name the report should show, and the expected
    /// qa_score of each of the three questions.
    /// </summary>
    [Theory]
    [InlineData("intel", "advanced", 100, 100, 0)]
    [InlineData("briveria", "briveria", 100, 0, -1)]
    public void Evaluation_CompletesWithReport(string method, string reportMethod, int qa1, int qa2, int qa3)
    {
        using var service = new Service();
        var request = AdvancedRequest();
        request.Method = method;
        // The second case runs with no OpenAI API type and no reference files.
        if (method == "briveria")
        {
            request.OpenaiApiType = "";
            request.Reference.Clear();
        }
        var start = service.Client.EvaluateProcess(request);
        Assert.Equal((0, "processing"), (start.ErrorCode, start.Status));
        Assert.Equal(start.Id, service.Client.EvaluateProcess(request).Id); // one task at a time

        var reply = service.WaitForEnd(start.Id);
        Assert.Equal((0, "completed"), (reply.ErrorCode, reply.Status));
        var report = JsonDocument.Parse(reply.Report).RootElement;
        // EnumerateObject keeps document order, so this assertion fixes both the set of report
        // keys and their order.
        Assert.Equal(new[] { "id", "score", "comment_index", "method", "llm_score", "rag_score", "llm", "embedding", "reranker", "qalist" },
            report.EnumerateObject().Select(p => p.Name));
        Assert.Equal(reportMethod, report.GetProperty("method").GetString());
        Assert.Equal("/models/llm", report.GetProperty("llm").GetString());
        int llm = report.GetProperty("llm_score").GetInt32(), rag = report.GetProperty("rag_score").GetInt32();
        Assert.Equal(reply.Score, report.GetProperty("score").GetInt32());
        // Score is 33 in the second case. Otherwise it is the mean of llm_score and rag_score,
        // rounded half to even: 80 and 65 give 72.5, which rounds to 72.
        Assert.Equal(method == "briveria" ? 33 : (int)Math.Round((llm + rag) / 2.0), reply.Score);
        // CommentIndex adds 1 when llm_score is at least 60 and 2 when rag_score is; for example,
        // 70 and 50 give 1, and 70 and 60 give 3.
        Assert.Equal((llm >= 60 ? 1 : 0) + (rag >= 60 ? 2 : 0), reply.CommentIndex);

        var qa = report.GetProperty("qalist").EnumerateArray().ToList();
        Assert.Equal(new[] { "question", "originQuestion", "answer", "answer_content", "reference", "qa_score" }, qa[0].EnumerateObject().Select(p => p.Name));
        Assert.Equal(new[] { qa1, qa2, qa3 }, qa.Select(q => q.GetProperty("qa_score").GetInt32()));
        // The second answer was written as lowercase b and must come back as uppercase B, with
        // answer_content holding the text of option B.
        Assert.Equal(("Which OS is pre-installed?", "B", "Windows 11 Pro"),
            (qa[1].GetProperty("originQuestion").GetString(), qa[1].GetProperty("answer").GetString(), qa[1].GetProperty("answer_content").GetString()));
        // When the request has reference files, the report holds the matching full path; without
        // them it keeps the name from the workbook cell.
        Assert.Equal(method == "briveria" ? "os.txt" : request.Reference[1], qa[1].GetProperty("reference").GetString());
    }

    [Fact]
    public void Cancel_StopsTheTask()
    {
        using var service = new Service();
        var start = service.Client.EvaluateProcess(AdvancedRequest());
        // The pause lets the task get under way before it is cancelled.
        Thread.Sleep(500);
        var cancel = service.Client.EvaluateCancel(new EvaluateCancelRequest { Id = start.Id });
        Assert.Equal(("cancelled", 0), (cancel.Status, cancel.ErrorCode));
        Thread.Sleep(2000); // longer than the engine would run: the end of the run must not overwrite it
        var reply = service.Client.EvaluateResult(new EvaluateResultRequest { Id = start.Id });
        // A cancelled task has an empty report.
        Assert.Equal(("cancelled", 0, ""), (reply.Status, reply.ErrorCode, reply.Report));
    }

    [Fact]
    public void UnknownIdAndNoTask_GiveErrorCodes()
    {
        using var service = new Service();
        // Before any task has started, any id gives 9004 for both result and cancel.
        Assert.Equal(9004, service.Client.EvaluateResult(new EvaluateResultRequest { Id = "1" }).ErrorCode);
        Assert.Equal(9004, service.Client.EvaluateCancel(new EvaluateCancelRequest { Id = "1" }).ErrorCode);

        // A dataset path that does not exist fails at once with 2004, but the reply still carries
        // an id that later queries use.
        var start = service.Client.EvaluateProcess(new EvaluateProcessRequest { Method = "briveria", Dataset = Path.Combine(_dir, "none.xlsx") });
        Assert.Equal(("failed", 2004), (start.Status, start.ErrorCode));
        // Once a task exists, an id that differs from it gives failed with 9003 instead of 9004;
        // appending a digit makes sure the id differs.
        var result = service.Client.EvaluateResult(new EvaluateResultRequest { Id = start.Id + "0" });
        Assert.Equal(("failed", 9003), (result.Status, result.ErrorCode));
        Assert.Equal(9003, service.Client.EvaluateCancel(new EvaluateCancelRequest { Id = start.Id + "0" }).ErrorCode);
        // The failed task's own id keeps returning its failure code.
        Assert.Equal(2004, service.Client.EvaluateResult(new EvaluateResultRequest { Id = start.Id }).ErrorCode);
    }

    [Fact]
    public void BadQaFiles_GiveDatasetErrorCodes()
    {
        using var service = new Service();
        // Reuses AdvancedRequest, so the reference files and the Reference list stay valid, and
        // swaps in a one-question workbook whose header and row come from the arguments.
        int Code(string[] header, string[] row)
        {
            var request = AdvancedRequest();
            request.Dataset = WriteXlsx("bad.xlsx", header, row);
            return service.Client.EvaluateProcess(request).ErrorCode;
        }
        string[] good = { "Q?", "a", "b", "c", "d", "A", "cpu.txt" };
        // 2005: no Reference column. 2006: the option C cell is empty. 2007: the answer E is
        // outside A to D. 2003: the reference other.pdf is not one of the request's reference
        // files.
        Assert.Equal(2005, Code(Header[..6], good[..6]));
        Assert.Equal(2006, Code(Header, good.Select((s, i) => i == 3 ? "" : s).ToArray()));
        Assert.Equal(2007, Code(Header, good.Select((s, i) => i == 5 ? "E" : s).ToArray()));
        Assert.Equal(2003, Code(Header, good.Select((s, i) => i == 6 ? "other.pdf" : s).ToArray()));
    }

    [Fact]
    public void ResultManager_ZeroesFailedScoresAndWritesAverages()
    {
        // q1 has accuracy -1 and q2 has faithfulness -1; the average row holds only the two recall
        // means.
        string path = WriteXlsx("result.xlsx",
            new object[] { "question", "recall_by_content", "recall_by_token", "accuracy_by_answer", "response", "faithfulness_by_answer" },
            new object[] { "q1", 0.2, 0.4, -1.0, "A", 0.5 },
            new object[] { "q2", 0.6, 0.8, 0.5, "B", -1.0 },
            new object[] { "average", 0.4, 0.6 });
        // qa_score starts at 7, so any value ModifyExcel writes can be seen.
        var qaList = new List<EvaluateQA> { new() { question = "q1", qa_score = 7 }, new() { question = "q2", qa_score = 7 } };

        var result = ResultManager.ModifyExcel(path, qaList);

        // Each -1 counts as 0 in the means: accuracy is (0 + 0.5) / 2 = 0.25 and faithfulness is
        // (0.5 + 0) / 2 = 0.25; the recall means are 0.4 and 0.6.
        Assert.Equal((0.4, 0.6, 0.25, 0.25), (result.recall_by_content, result.recall_by_token, result.accuracy_by_answer, result.faithfulness_by_answer));
        // The expected 0 and 50 match each row's accuracy after zeroing, times 100.
        Assert.Equal(new[] { 0, 50 }, qaList.Select(q => q.qa_score));
        using var fs = File.OpenRead(path);
        var sheet = new XSSFWorkbook(fs).GetSheetAt(0);
        // The file is rewritten: both -1 cells now read 0, and the average row gains the accuracy
        // mean 0.25 in a cell it did not have before.
        Assert.Equal((0.0, 0.0, 0.25), (sheet.GetRow(1).GetCell(3).NumericCellValue, sheet.GetRow(2).GetCell(5).NumericCellValue, sheet.GetRow(3).GetCell(3).NumericCellValue));
    }
}
