/*
 * Dialog user control code-behind that only loads its XAML-defined content.
 */
using System.Windows.Controls;

namespace AISuperBuild.Views.Dialogs;

/// <summary>
/// UploadModelDialog.xaml 的交互逻辑
/// </summary>
public partial class UploadModelDialog : UserControl
{
    public UploadModelDialog()
    {
        InitializeComponent();
    }
}
