using System.Windows.Controls;
using AISuperBuild.ViewModels;

namespace AISuperBuild.Views.UserControls;

/// <summary>
/// View of AIModelManagerViewModel (App.xaml maps one to the other).
/// </summary>
public partial class ModelSelectorView : UserControl
{
    public ModelSelectorView()
    {
        InitializeComponent();
        // While a profile switch runs, its message shows and the picker is disabled, so a second
        // pick can't start another switch.
        DataContextChanged += (_, e) =>
        {
            if (e.OldValue is AIModelManagerViewModel oldVm) oldVm.LoadingStateChanged -= OnLoadingStateChanged;
            if (e.NewValue is AIModelManagerViewModel newVm) newVm.LoadingStateChanged += OnLoadingStateChanged;
        };
    }

    private void OnLoadingStateChanged(bool isLoading, string message)
    {
        Picker.IsEnabled = !isLoading;
        LoadingText.Text = message;
    }
}
