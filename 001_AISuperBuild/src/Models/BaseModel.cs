using AISuperBuild.ViewModels;

namespace AISuperBuild.Models;

/// <summary>
/// Change-notifying base of the models; the same as BaseViewModel.
/// </summary>
public class BaseModel : BaseViewModel
{
}
