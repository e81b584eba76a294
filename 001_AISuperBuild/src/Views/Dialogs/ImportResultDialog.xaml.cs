/*
 * Code-behind for a user control whose constructor only loads its XAML layout.
 */
using System.Windows;
using System.Windows.Controls;
 
namespace AISuperBuild.Views.Dialogs;
 
/// <summary>
/// 导入结果对话框
/// </summary>
public partial class ImportResultDialog : UserControl
{
    public ImportResultDialog()
    {
        InitializeComponent();
    }
}
