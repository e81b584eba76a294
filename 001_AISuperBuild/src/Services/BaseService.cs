using AISuperBuild.ViewModels;

namespace AISuperBuild.Services;

/// <summary>
/// Change-notifying base of the services; the same as BaseViewModel.
/// </summary>
public class BaseService : BaseViewModel
{
}
