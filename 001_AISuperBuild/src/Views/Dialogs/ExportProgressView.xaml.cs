/*
 * Code-behind for a user control that does nothing beyond loading its XAML-defined layout.
 */
using System.Windows.Controls;
 
namespace AISuperBuild.Views.Dialogs;
 
/// <summary>
/// ExportProgressView.xaml 的交互逻辑
/// </summary>
public partial class ExportProgressView : UserControl
{
    public ExportProgressView()
    {
        InitializeComponent();
    }
}
