using AISuperBuild.Services;
using System.Windows;
using CommunityToolkit.Mvvm.Input;
using System.Security.Cryptography;
using Microsoft.Win32;
using System.Collections.ObjectModel;
using System.IO;
using AISuperBuild.Helpers;
using AISuperBuild.Models;
using AISuperBuild.Services.ClientService;
using AISuperBuild.Services.RAG;
using AISuperBuild.ViewModels.Configuration;

namespace AISuperBuild.ViewModels;

/// <summary>
/// The knowledge-base page: the indexed files and those being uploaded, with each file's status
/// and progress; add (upload), remove and retry.
/// </summary>
public partial class KnowledgebaseViewModel : ViewModelBase, INavigationEvents
{
    private readonly IRAGStateService _ragStateService;
    private readonly IRAGUploadService _uploadService;
    private readonly IClient _clientService;

    /// <summary>
    /// Stores the shared MainViewModel given by the caller, not a new one.
    /// </summary>
    public KnowledgebaseViewModel(MainViewModel mainViewModel, IRAGStateService ragStateService, IRAGUploadService uploadService, IClient clientService)
    {
        _mainViewModel = mainViewModel;
        _ragStateService = ragStateService;
        _uploadService = uploadService;
        _clientService = clientService;
    }

    public ObservableCollection<RAGFileItem> Files { get; } = new();

    public async void OnNavigatedTo(object? parameter) => await RefreshAsync();

    /// <summary>
    /// Reloads the middleware's indexed files (files still uploading or failed are kept).
    /// </summary>
    [RelayCommand]
    public async Task RefreshAsync()
    {
        try
        {
            await _ragStateService.InitializeAsync();
        }
        catch (Exception ex)
        {
            LogHelper.LogDebug("Knowledge base list failed: " + ex.Message);
        }
        Files.Clear();
        foreach (var file in _ragStateService.GetAllFiles()) Files.Add(file);
    }

    [RelayCommand]
    private void UploadFiles()
    {
        var dialog = new OpenFileDialog { Title = "Add files to the knowledge base", Multiselect = true };
        if (dialog.ShowDialog() == true) AddFiles(dialog.FileNames);
    }

    /// <summary>
    /// Lists the files as ready for upload and queues them; their status and progress follow the upload.
    /// </summary>
    public void AddFiles(IEnumerable<string> paths)
    {
        var items = paths.Select(p => new RAGFileItem
        {
            Name = Path.GetFileName(p),
            Path = Path.GetDirectoryName(p) ?? "",
            Type = Path.GetExtension(p).TrimStart('.').ToLower(),
            Size = FormatHelper.FormatFileSize(new FileInfo(p).Length),
            DateAdded = DateTime.Now,
            Status = RAGFileStatus.ReadyForUpload
        }).ToList();
        _ragStateService.AddFiles(items);
        foreach (var item in items)
        {
            var old = Files.FirstOrDefault(f => f.FullPath == item.FullPath);
            if (old != null) Files.Remove(old);
            Files.Add(item);
        }
        _uploadService.EnqueueFiles(items);
    }

    /// <summary>
    /// Removes the given file, or else the checked ones: indexed files from the middleware, queued ones from the queue.
    /// </summary>
    [RelayCommand]
    public async Task RemoveFilesAsync(RAGFileItem? item)
    {
        var items = item != null ? new List<RAGFileItem> { item } : Files.Where(f => f.IsSelected == true).ToList();
        var indexed = items.Where(f => f.Status == RAGFileStatus.Normal).Select(f => f.FullPath).ToList();
        if (indexed.Count > 0) await _clientService.RemoveFilesAsync(indexed);
        items.ForEach(_uploadService.CancelFile);
        _ragStateService.RemoveFiles(items);
        items.ForEach(f => Files.Remove(f));
    }

    [RelayCommand]
    public void RetryUpload(RAGFileItem item)
    {
        if (item.Status == RAGFileStatus.Failed) _uploadService.EnqueueRetry(item);
    }
}
