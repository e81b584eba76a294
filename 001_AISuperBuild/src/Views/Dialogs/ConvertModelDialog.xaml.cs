using System.Windows.Controls;

namespace AISuperBuild.Views.Dialogs;

/// <summary>
/// View of ConvertModelDialogViewModel.
/// </summary>
public partial class ConvertModelDialog : UserControl
{
    public ConvertModelDialog()
    {
        InitializeComponent();
    }
}
