namespace AISuperBuild.ViewModels.Configuration;

/// <summary>
/// The converters draw Info green with a check and anything else red with a cross, so Success is Info.
/// </summary>
public enum NotificationType
{
    Info,
    Success = Info,
    Error
}

/// <summary>
/// A toast on the MCP marketplace page.
/// </summary>
public class ToastNotification
{
    public string ServerName { get; set; }
    public string Message { get; set; }
    public NotificationType Type { get; set; }
}
