using CommunityToolkit.Mvvm.ComponentModel;

namespace AISuperBuild.ViewModels;

/// <summary>
/// Shared INotifyPropertyChanged base: SetProperty and OnPropertyChanged come from ObservableObject.
/// BaseModel, BaseService and ViewModelBase are other names for it.
/// </summary>
public class BaseViewModel : ObservableObject
{
}
