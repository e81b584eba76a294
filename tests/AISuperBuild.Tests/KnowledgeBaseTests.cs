using AISuperBuild.Models;
using AISuperBuild.Services.RAG;
using AISuperBuild.ViewModels;
using Xunit;

namespace AISuperBuild.Tests;

/// <summary>The knowledge-base page through the upload and state services and the middleware stand-in.</summary>
public sealed class KnowledgeBaseTests : IDisposable
{
    private readonly MiddlewareStub _mw = new();
    private readonly RAGUploadService _upload;
    private readonly RAGStateService _state;
    private readonly KnowledgebaseViewModel _vm;

    public KnowledgeBaseTests()
    {
        _upload = new RAGUploadService(_mw.Client);
        // The state service gets the same upload service instance that the view model is given, so
        // an upload started through either one is the same job.
        _state = new RAGStateService(_mw.Client, _upload);
        _vm = new KnowledgebaseViewModel(null!, _state, _upload, _mw.Client);
    }

    public void Dispose() => _mw.Dispose();

    private string NewFile(string name, int size)
    {
        var path = Path.Combine(_mw.Dir, name);
        File.WriteAllBytes(path, new byte[size]);
        return path;
    }

    private static void WaitFor(Func<bool> done)
    {
        // Polls every 50 ms with a blocking sleep and throws TimeoutException once 20 seconds have
        // passed without the condition holding.
        for (var deadline = DateTime.Now.AddSeconds(20); !done(); Thread.Sleep(50))
            if (DateTime.Now > deadline) throw new TimeoutException();
    }

    [Fact]
    public async Task UploadedFilesAreListedAsIndexedAndOneCanBeRemoved()
    {
        var a = NewFile("a.txt", 5000);
        var b = NewFile("b.pdf", 100);
        _vm.AddFiles(new[] { a, b });
        Assert.Equal(2, _vm.Files.Count);
        WaitFor(() => _vm.Files.All(f => f.Status == RAGFileStatus.Normal));
        Assert.All(_vm.Files, f => Assert.Equal(100, f.UploadProgress));

        // This page has a fresh state service, so its list can only come from RefreshAsync asking
        // the middleware, not from the first page's memory.
        var page = new KnowledgebaseViewModel(null!, new RAGStateService(_mw.Client, _upload), _upload, _mw.Client);
        await page.RefreshAsync();
        // Both files sit in the same folder, so the sorted paths put a.txt before b.pdf, matching
        // the expected order.
        Assert.Equal(new[] { a, b }, page.Files.Select(f => f.FullPath).Order());
        Assert.All(page.Files, f => Assert.Equal(RAGFileStatus.Normal, f.Status));

        await page.RemoveFilesAsync(page.Files.First(f => f.Name == "a.txt"));
        Assert.Equal(b, Assert.Single(page.Files).FullPath);
        Assert.Equal(b, Assert.Single(await _mw.Client.GetFileListAsync()).FullPath);
    }

    [Fact]
    public async Task AFailedUploadCanBeRetried()
    {
        // late.txt is not written until after the failure, so the first upload has no file to
        // read.
        var item = new RAGFileItem { Name = "late.txt", Path = _mw.Dir, Type = "txt", Status = RAGFileStatus.ReadyForUpload };
        // The item is added and queued directly on the services, without going through the view
        // model's AddFiles.
        _state.AddFiles(new[] { item });
        _upload.EnqueueFiles(new[] { item });
        WaitFor(() => item.Status == RAGFileStatus.Failed);

        // A failed file stays listed after a refresh, and can be retried once the file is there.
        await _vm.RefreshAsync();
        // Assert.Same requires the refresh to keep the very instance that failed, not a copy of
        // it.
        Assert.Same(item, Assert.Single(_vm.Files));
        NewFile("late.txt", 10);
        _vm.RetryUploadCommand.Execute(item);
        WaitFor(() => item.Status == RAGFileStatus.Normal);
        await _vm.RefreshAsync();
        Assert.Equal(item.FullPath, Assert.Single(await _mw.Client.GetFileListAsync()).FullPath);
        Assert.Equal(RAGFileStatus.Normal, Assert.Single(_vm.Files).Status);
    }
}
