/*
 * Code-behind for a user control whose constructor only loads its XAML layout.
 */
using System.Windows;
using System.Windows.Controls;
 
namespace AISuperBuild.Views.Dialogs;
 
/// <summary>
/// 项目库导出向导弹窗视图
/// </summary>
public partial class ExportWizardDialog : UserControl
{
    public ExportWizardDialog()
    {
        InitializeComponent();
    }
}
