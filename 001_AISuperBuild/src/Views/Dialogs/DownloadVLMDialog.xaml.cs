/*
 * Code-behind for a user control whose constructor only loads its XAML layout, with no other
 * logic.
 */
using System.Windows;
using System.Windows.Controls;
 
namespace AISuperBuild.Views.Dialogs;
 
/// <summary>
/// DownloadVLMDialog.xaml 的交互逻辑
/// </summary>
public partial class DownloadVLMDialog : UserControl
{
    public DownloadVLMDialog()
    {
        InitializeComponent();
    }
}
