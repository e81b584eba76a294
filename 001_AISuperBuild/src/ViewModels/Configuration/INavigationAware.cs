namespace AISuperBuild.ViewModels.Configuration;

/// <summary>
/// A page that navigates: the host sets Navigate, the page calls it with the target view model type and a parameter.
/// </summary>
public interface INavigationAware
{
    Action<Type, object?> Navigate { get; set; }
}
