namespace AISuperBuild.ViewModels;

/// <summary>
/// The chat screen. (Minimal: only what the main window reads; the chat area fills it.)
/// </summary>
public class ChatViewModel : BaseViewModel
{
    private bool _isImagePanelOpen;

    /// <summary>
    /// True while the image panel is open; the main window then keeps the chat at full width.
    /// </summary>
    public bool IsImagePanelOpen
    {
        get => _isImagePanelOpen;
        set => SetProperty(ref _isImagePanelOpen, value);
    }
}
