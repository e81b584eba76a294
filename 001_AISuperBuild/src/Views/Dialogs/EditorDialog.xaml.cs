/*
 * Code-behind for a user control whose constructor only loads the XAML layout; it holds no other
 * logic.
 */
using System.Windows;
using System.Windows.Controls;
using AISuperBuild.ViewModels.Dialogs;
 
namespace AISuperBuild.Views.Dialogs;
 
/// <summary>
/// EditorDialog.xaml 的交互逻辑
/// </summary>
public partial class EditorDialog : UserControl
{
    public EditorDialog()
    {
        InitializeComponent();
    }
}
