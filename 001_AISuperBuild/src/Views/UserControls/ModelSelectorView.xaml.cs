using System.Windows.Controls;

namespace AISuperBuild.Views.UserControls;

/// <summary>
/// View of AIModelManagerViewModel (App.xaml maps one to the other).
/// </summary>
public partial class ModelSelectorView : UserControl
{
    public ModelSelectorView()
    {
        InitializeComponent();
    }
}
