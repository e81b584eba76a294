using System.Collections.ObjectModel;
using System.IO;
using System.Text.Json;
using System.Windows.Input;
using AISuperBuild.Commands;
using AISuperBuild.Localization;
using AISuperBuild.Models;
using AISuperBuild.Models.Chat;
using AISuperBuild.Models.Session;
using AISuperBuild.Services.ClientService;
using AISuperBuild.Services.Configuration;
using AISuperBuild.Services.UI;
using Grpc.Core;

namespace AISuperBuild.ViewModels;

/// <summary>
/// The chat screen: the current session's messages, the prompt with its attached files, sending
/// (the answer streams in) and stopping. The history panel is SessionVM.
/// </summary>
public class ChatViewModel : BaseViewModel
{
    private static readonly string[] ImageTypes = { ".png", ".jpg", ".jpeg" };

    private readonly IClient _client;
    private readonly IConfigService _configService;
    private readonly IFileDialogService _fileDialogService;
    private CancellationTokenSource? _cts;
    private bool _isImagePanelOpen;
    private bool _isGenerating;
    private string _prompt = "";

    public ChatViewModel(IClient client, SessionViewModel sessionVM, IConfigService configService, IFileDialogService fileDialogService, AIModelManagerViewModel? modelManager = null)
    {
        ModelManager = modelManager;
        _client = client;
        _configService = configService;
        _fileDialogService = fileDialogService;
        SessionVM = sessionVM;
        SessionVM.CurrentSessionChanged += ShowSession;
        SessionVM.NewSessionCreated += ShowSession;
        AttachedFiles.CollectionChanged += (_, _) => OnPropertyChanged(nameof(AttachedImages));
        SendCommand = new RelayCommand(async _ => await SendAsync(), _ => !IsGenerating && !string.IsNullOrWhiteSpace(Prompt));
        StopCommand = new RelayCommand(async _ => await StopAsync(), _ => IsGenerating);
        AttachFileCommand = new RelayCommand(_ => AttachFile(_fileDialogService.OpenFileDialog(Strings.Chat_AttachedFile, "All files (*.*)|*.*")));
        RemoveFileCommand = new RelayCommand(p => AttachedFiles.Remove(p as string));
        ToggleImagePanelCommand = new RelayCommand(_ => IsImagePanelOpen = !IsImagePanelOpen);
    }

    /// <summary>The assistant profile picker shown beside the input.</summary>
    public AIModelManagerViewModel? ModelManager { get; }

    public SessionViewModel SessionVM { get; }

    public ObservableCollection<ChatMessageViewModel> Messages { get; } = new();

    /// <summary>Full paths sent with the next prompt.</summary>
    public ObservableCollection<string> AttachedFiles { get; } = new();

    /// <summary>The attached images, shown in the image panel.</summary>
    public IEnumerable<string> AttachedImages => AttachedFiles.Where(IsImage);

    public ICommand SendCommand { get; }
    public ICommand StopCommand { get; }
    public ICommand AttachFileCommand { get; }
    public ICommand RemoveFileCommand { get; }
    public ICommand ToggleImagePanelCommand { get; }

    public string Prompt
    {
        get => _prompt;
        set => SetProperty(ref _prompt, value);
    }

    public bool IsGenerating
    {
        get => _isGenerating;
        private set => SetProperty(ref _isGenerating, value);
    }

    /// <summary>
    /// True while the image panel is open; the main window then keeps the chat at full width.
    /// </summary>
    public bool IsImagePanelOpen
    {
        get => _isImagePanelOpen;
        set => SetProperty(ref _isImagePanelOpen, value);
    }

    private static bool IsImage(string path) => ImageTypes.Contains(Path.GetExtension(path).ToLowerInvariant());

    /// <summary>Adds a file to the next prompt; an image opens the image panel.</summary>
    public void AttachFile(string? path)
    {
        if (string.IsNullOrEmpty(path) || AttachedFiles.Contains(path)) return;
        AttachedFiles.Add(path);
        if (IsImage(path)) IsImagePanelOpen = true;
    }

    private void ShowSession(ChatSession? session)
    {
        Messages.Clear();
        foreach (var m in session?.Messages ?? Enumerable.Empty<ChatMessage>())
            Messages.Add(new ChatMessageViewModel(m.Role, m.Content));
    }

    /// <summary>
    /// Sends the prompt with the session's earlier messages and the attached files (images make it an
    /// image query) and streams the answer and its references into a new assistant message.
    /// </summary>
    public async Task SendAsync()
    {
        var session = SessionVM.CurrentSession;
        if (session == null || IsGenerating || string.IsNullOrWhiteSpace(Prompt)) return;
        var prompt = Prompt;
        var files = AttachedFiles.ToList();
        var queryType = files.Any(IsImage) ? nameof(IntelType.QueryImages) : null;
        var history = session.Messages.ToList();
        var modelName = _configService.AppConfig?.ActiveAssistant?.Models?.FirstOrDefault(m => m.ModelType == "chat_model")?.FullName ?? "";

        session.Messages.Add(new ChatMessage { Role = "user", Content = prompt, QueryType = queryType, Timestamp = DateTime.Now, AttachedFiles = files });
        Messages.Add(new ChatMessageViewModel("user", prompt));
        var answer = new ChatMessageViewModel("assistant", "", modelName);
        Messages.Add(answer);
        Prompt = "";
        AttachedFiles.Clear();
        IsGenerating = true;
        _cts = new CancellationTokenSource();
        var text = "";
        try
        {
            await foreach (var r in _client.CallChatAsync(modelName, prompt, history, session.Id, queryType,
                files.Count > 0 ? JsonSerializer.Serialize(files) : "", _cts.Token))
            {
                text += r.Message;
                answer.UpdateContent(text);
                foreach (var reference in r.References) answer.References.Add(new ReferenceInfo(reference));
            }
        }
        catch (Exception ex) when (ex is OperationCanceledException || ex is RpcException { StatusCode: StatusCode.Cancelled })
        {
            answer.UpdateContent(text + "\n\n" + Strings.ChatMessage_ManaulStop);
        }
        catch (RpcException ex)
        {
            answer.UpdateContent(text + "\n\n" + ex.Status.Detail);
        }
        finally
        {
            session.Messages.Add(new ChatMessage { Role = "assistant", Content = text, Timestamp = DateTime.Now });
            _cts.Dispose();
            _cts = null;
            IsGenerating = false;
        }
    }

    /// <summary>Asks the middleware to stop and ends the stream here.</summary>
    public async Task StopAsync()
    {
        try { _cts?.Cancel(); } catch (ObjectDisposedException) { }
        await _client.StopChatAsync();
    }
}
