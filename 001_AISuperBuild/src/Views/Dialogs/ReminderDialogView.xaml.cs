/*
 * Dialog user control code-behind that only loads its XAML-defined content.
 */
using System.Windows.Controls;

namespace AISuperBuild.Views.Dialogs;

/// <summary>
/// ReminderDialogView.xaml 的交互逻辑
/// </summary>
public partial class ReminderDialogView : UserControl
{
    public ReminderDialogView()
    {
        InitializeComponent();
    }
}
