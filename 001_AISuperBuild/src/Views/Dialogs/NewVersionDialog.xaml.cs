/*
 * Code-behind for a dialog user control; its constructor only loads the XAML layout.
 */
using System.Windows;
using System.Windows.Controls;

namespace AISuperBuild.Views.Dialogs;

/// <summary>
/// NewVersionDialog.xaml 的交互逻辑
/// </summary>
public partial class NewVersionDialog : UserControl
{
    public NewVersionDialog()
    {
        InitializeComponent();
    }
}
