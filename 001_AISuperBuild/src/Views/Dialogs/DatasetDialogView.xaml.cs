/*
 * Code-behind for a dataset dialog whose two hyperlink handlers hand navigation to the operating
 * system shell: one opens the link's address in the default browser, the other opens a doc folder
 * beside the executable.
 */
using AISuperBuild.ViewModels.Dialogs;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
 
namespace AISuperBuild.Views.Dialogs;
 
/// <summary>
/// DatasetDialogView.xaml 的交互逻辑
/// </summary>
public partial class DatasetDialogView : UserControl
{
    public DatasetDialogView()
    {
        InitializeComponent();
    }
 
    /// <summary>
    /// UseShellExecute lets the shell choose the program for the absolute URI; without it
    /// Process.Start would try to run the address as an executable.
    /// </summary>
    private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
    {
        // 使用系统默认浏览器打开链接
        Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri)
        {
            UseShellExecute = true
        });
        e.Handled = true;
    }
    
    /// <summary>
    /// 打开 doc 文件夹（位于 AppRoot 目录下）
    /// </summary>
    private void OpenDocFolder_RequestNavigate(object sender, RequestNavigateEventArgs e)
    {
        // 构建 doc 文件夹路径
        var docPath = Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "doc");
        
        // 如果文件夹不存在，先创建
        if (!Directory.Exists(docPath))
        {
            // Creating the folder first gives the shell an existing path to open, even when no doc
            // folder has been deployed.
            Directory.CreateDirectory(docPath);
        }
        
        // 使用资源管理器打开文件夹
        Process.Start(new ProcessStartInfo(docPath)
        {
            UseShellExecute = true,
            Verb = "open"
        });
        e.Handled = true;
    }
}
