/*
 * Code-behind for a dialog user control; its constructor only loads the XAML layout.
 */
using System.Windows;
using System.Windows.Controls;

namespace AISuperBuild.Views.Dialogs;

/// <summary>
/// NoServersFoundDialog.xaml 的交互逻辑
/// </summary>
public partial class NoServersFoundDialog : UserControl
{
    public NoServersFoundDialog()
    {
        InitializeComponent();
    }
}
