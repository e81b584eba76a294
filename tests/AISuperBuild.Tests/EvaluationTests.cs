/*
 * EvaluationServer starts AISuperBuildService.dll with dotnet from the evaluation folder of the
 * test output, on a free local URL, and waits until the service reports healthy. xUnit shares one
 * instance of it across EvaluationTests as a class fixture. Each test builds a QA workbook with
 * ClosedXML, or writes report JSON directly, and then checks one of these:
 * EvaluationProgressViewModel running to completion or being cancelled, the save, list, update and
 * delete operations of EvaluationStorageService, the details page, and the health check when
 * nothing listens.
 */
using System.Diagnostics;
using AISuperBuild.Helpers;
using AISuperBuild.Models.Dialogs;
using AISuperBuild.Services.Evaluation;
using AISuperBuild.ViewModels.Configuration;
using AISuperBuild.ViewModels.Dialogs;
using AISuperBuildService;
using ClosedXML.Excel;
using Microsoft.Extensions.Configuration;
using Xunit;

namespace AISuperBuild.Tests;

/// <summary>
/// The evaluation service (002) with its engine stand-in, run from evaluation/ in the test output as
/// a process on a free 127.0.0.1 port, and the app's gRPC client pointed at it.
/// </summary>
public sealed class EvaluationServer : IDisposable
{
    private readonly Process _process;
    public GrpcEvaluationService Client { get; }

    public EvaluationServer()
    {
        string url = MiddlewareStub.FreeUrl();
        // The URL reaches the service as a Kestrel endpoint setting on the command line.
        _process = Process.Start(new ProcessStartInfo("dotnet", "AISuperBuildService.dll --Kestrel:Endpoints:Http:Url=" + url)
        { WorkingDirectory = Path.Combine(AppContext.BaseDirectory, "evaluation"), RedirectStandardOutput = true })!;
        // Reading the redirected output asynchronously keeps the pipe drained, so the child
        // process cannot block when the pipe buffer fills.
        _process.BeginOutputReadLine();
        Client = ClientFor(url);
        // A constructor cannot await, so it blocks on .Result and polls every 200 ms. It throws
        // after 30 seconds, or at once if the process has exited.
        for (var deadline = DateTime.Now.AddSeconds(30); !Client.CheckHealthAsync().Result; Thread.Sleep(200))
        {
            if (DateTime.Now > deadline || _process.HasExited) throw new TimeoutException("evaluation service did not start");
        }
    }

    /// <summary>
    /// The client reads its address from the in-memory key "AppSettings:EvaluationGrpcUrl".
    /// </summary>
    public static GrpcEvaluationService ClientFor(string url) => new(new ConfigurationBuilder()
        .AddInMemoryCollection(new Dictionary<string, string?> { ["AppSettings:EvaluationGrpcUrl"] = url }).Build());

    public void Dispose()
    {
        Client.Dispose();
        // Kill(true) also ends any child processes, and WaitForExit holds until the process is
        // gone.
        _process.Kill(true);
        _process.WaitForExit();
    }
}

[Collection("AppData")]
public class EvaluationTests : AppDataTest, IClassFixture<EvaluationServer>
{
    private readonly EvaluationServer _server;

    public EvaluationTests(EvaluationServer server) => _server = server;

    /// <summary>An advanced request over a QA file of <paramref name="count"/> questions on one reference file.</summary>
    private EvaluateProcessRequest Request(int count)
    {
        // Both files are in _home, so they are deleted with the test. The reference text contains
        // the correct answer.
        string reference = Path.Combine(_home, "spec.txt"), dataset = Path.Combine(_home, "qa.xlsx");
        File.WriteAllText(reference, "The laptop has 32 GB of memory.");
        using (var workbook = new XLWorkbook())
        {
            var sheet = workbook.AddWorksheet("qa");
            // Row 1 holds the headers and the questions start at row 2. The Answer column holds
            // "C", the letter of the column that contains "32 GB memory".
            string[] header = { "Question", "A", "B", "C", "D", "Answer", "Reference" };
            for (int c = 0; c < header.Length; c++) sheet.Cell(1, c + 1).Value = header[c];
            string[] row = { "How much memory does the laptop have?", "8 GB", "16 GB", "32 GB memory", "64 GB", "C", "spec.txt" };
            for (int r = 0; r < count; r++)
                for (int c = 0; c < row.Length; c++) sheet.Cell(r + 2, c + 1).Value = c == 0 ? $"{row[0]} ({r + 1})" : row[c];
            workbook.SaveAs(dataset);
        }
        // The model paths come back as LlmPath and RerankerPath in the stored report, and the
        // details page shows the last segment of the path.
        var request = new EvaluateProcessRequest
        {
            Method = "intel", Llm = "/hub/llm-a", Embedding = "/hub/emb-a", Reranker = "/hub/rr-a", Dataset = dataset,
            OpenaiApiType = "openai", OpenaiApiKey = "key", OpenaiModel = "gpt"
        };
        request.Reference.Add(reference);
        return request;
    }

    /// <summary>The progress dialog's view model run as the evaluation page runs it, until it closes or stores the report.</summary>
    private static async Task<EvaluationProgressDialogResult?> Run(EvaluationProgressViewModel vm, Func<bool> done)
    {
        EvaluationProgressDialogResult? closed = null;
        vm.CloseRequested += r => closed = r;
        vm.LoadedCommand.Execute(null);
        // Polls every 100 ms. The method returns null when done() becomes true before any close,
        // and otherwise the close result; it throws after 30 seconds.
        for (var deadline = DateTime.Now.AddSeconds(30); closed == null && !done(); await Task.Delay(100))
        {
            if (DateTime.Now > deadline) throw new TimeoutException();
        }
        return closed;
    }

    [Fact]
    public async Task EvaluationCompletesAndItsReportIsStoredAndReadBack()
    {
        var storage = new EvaluationStorageService();
        var request = Request(2);
        string? savedId = null;
        var vm = new EvaluationProgressViewModel(null!, _server.Client)
        {
            Request = request,
            OnEvaluationComplete = (id, json) => savedId = storage.SaveEvaluationResult(id, json, "first run")
        };

        // A null result means the completion callback stored the report before the dialog asked to
        // close.
        Assert.Null(await Run(vm, () => savedId != null));

        // In a fresh folder the first id is the current day formatted as yyMMdd followed by the
        // counter 001.
        Assert.Equal(DateTime.Now.ToString("yyMMdd") + "001", savedId);
        var report = storage.GetEvaluationById(savedId!)!;
        Assert.Equal((savedId, "first run", "advanced", "/hub/llm-a", "/hub/rr-a"), (report.Id, report.Description, report.Method, report.LlmPath, report.RerankerPath));
        // Score is stored as a double; the view model's integer score has to match it after the
        // cast.
        Assert.Equal(vm.Score, (int)report.Score);
        Assert.Equal(EvaluationHelper.GetCommentTextByIndex(report.CommentIndex), vm.Comment);
        Assert.NotEqual("", vm.Comment);
        Assert.Equal(2, report.QaList.Count);
        // The second row keeps its question suffix " (2)", answer C resolves to its option text,
        // and the reference is the full path given in the request.
        Assert.Equal(("How much memory does the laptop have? (2)", "32 GB memory", request.Reference[0]), (report.QaList[1].Query, report.QaList[1].Answer, report.QaList[1].Reference));
        Assert.Equal(savedId, Assert.Single(storage.GetAllEvaluations()).Id);
    }

    [Fact]
    public void StoredReportsAreListedNewestFirstAndCanBeRedescribedAndDeleted()
    {
        var storage = new EvaluationStorageService();
        // One report text saved twice; only the id assigned by storage tells the two saves apart.
        const string report = """{"id":"20250101","score":50,"method":"briveria","llm":"/hub/llm","qalist":[]}""";
        string first = storage.SaveEvaluationResult("t1", report, "one"), second = storage.SaveEvaluationResult("t2", report, "two");
        // The newest report is listed first, so the second save comes before the first.
        Assert.Equal(new[] { second, first }, storage.GetAllEvaluations().Select(r => r.Id));

        storage.UpdateDescription(first, "renamed");
        // The new description is stored and the score of 50 reads back as the double 50.0.
        Assert.Equal(("renamed", 50.0), (storage.GetEvaluationById(first)!.Description, storage.GetEvaluationById(first)!.Score));

        storage.DeleteEvaluation(first);
        Assert.Null(storage.GetEvaluationById(first));
        Assert.Equal(second, Assert.Single(storage.GetAllEvaluations()).Id);
    }

    [Fact]
    public void DetailsPageShowsTheReportOfTheIdItIsOpenedWith()
    {
        var storage = new EvaluationStorageService();
        string advanced = storage.SaveEvaluationResult("t", """
            {"method":"advanced","score":70,"llm_score":80,"rag_score":60,"comment_index":3,"llm":"/hub/llm-a","embedding":"/hub/emb-a","reranker":"/hub/rr-a",
             "qalist":[{"originQuestion":"Q1","answer_content":"A1","reference":"/kb/spec.txt","qa_score":90}]}
            """, "d");
        // A report with a different method, a RAG score of 0, comment index 0 and no QA rows, to
        // check the page's placeholders.
        string simple = storage.SaveEvaluationResult("t", """{"method":"briveria","score":50,"rag_score":0,"comment_index":0,"qalist":[]}""", "");
        Type? back = null;
        var details = new EvaluationDetailsViewModel(storage) { Navigate = (t, _) => back = t };

        details.OnNavigatedTo(advanced);
        // LlmModel is the last path segment, "llm-a" from "/hub/llm-a", and the RAG score of 60 is
        // shown as the string "60".
        Assert.Equal(("Advanced", "llm-a", 70, 80, "60", EvaluationHelper.GetCommentTextByIndex(3)),
            (details.MethodText, details.LlmModel, details.Score, details.LlmScore, details.RagScore, details.CommentText));
        var row = Assert.Single(details.QaItems);
        // Rows are numbered from 1, and the reference is shown as the file name only: "spec.txt"
        // from "/kb/spec.txt".
        Assert.Equal((1, "Q1", "A1", "spec.txt", 90), (row.No, row.Query, row.Answer, row.Reference, row.QaScore));

        var simpleDetails = new EvaluationDetailsViewModel(storage);
        simpleDetails.OnNavigatedTo(simple);
        // For this report the RAG score and the comment are both shown as "--".
        Assert.Equal(("Simple", "--", "--"), (simpleDetails.MethodText, simpleDetails.RagScore, simpleDetails.CommentText));

        details.NavigateBackCommand.Execute(null);
        Assert.Equal(typeof(EvaluationViewModel), back);
    }

    [Fact]
    public async Task HealthCheckIsFalseWhenNothingListens()
    {
        using var client = EvaluationServer.ClientFor(MiddlewareStub.FreeUrl());
        // With nothing listening, CheckHealthAsync returns false and does not throw.
        Assert.False(await client.CheckHealthAsync());
    }

    [Fact]
    public async Task CancelledOnTheServerEndsThePolling()
    {
        // Twenty rows instead of the two used in the completing test.
        var request = Request(20);
        bool completed = false;
        var vm = new EvaluationProgressViewModel(null!, _server.Client) { Request = request, OnEvaluationComplete = (_, _) => completed = true };
        // Not awaited: the dialog's run continues in the background while another client cancels
        // the task.
        var run = Run(vm, () => completed);

        // Another client cancels the running task (a start while one runs returns its id).
        string id = (await _server.Client.StartEvaluationAsync(request)).Id;
        Assert.Equal("cancelled", (await _server.Client.CancelEvaluationAsync(id)).Status);

        var result = await run;
        // The dialog closes with the action Cancelled and is not marked as an error, and the
        // completion callback never runs.
        Assert.Equal((ProgressDialogAction.Cancelled, false), (result!.Action, result.IsError));
        Assert.False(completed);
    }
}
