namespace AISuperBuild.ViewModels.Configuration;

/// <summary>
/// A page that the host tells when navigation to it is complete.
/// </summary>
public interface INavigationEvents
{
    void OnNavigatedTo(object? parameter);
}
