namespace AISuperBuild.ViewModels;

/// <summary>
/// Base of the older view models, which keep the MainViewModel they are given.
/// </summary>
public class ViewModelBase : BaseViewModel
{
    protected MainViewModel _mainViewModel;
}
