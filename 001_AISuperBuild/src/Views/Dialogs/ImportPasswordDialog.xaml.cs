/*
 * Code-behind for a single password field that uses the same show/hide scheme as
 * ExportPasswordDialog: a PasswordBox and a TextBox take turns in one slot, both write to
 * ImportPasswordDialogViewModel.Password, and the toggle handlers copy the text across before
 * swapping visibility and focus.
 */
using System.Windows;
using System.Windows.Controls;
using AISuperBuild.ViewModels.Dialogs;
 
namespace AISuperBuild.Views.Dialogs;
 
/// <summary>
/// 导入密码输入对话框
/// </summary>
public partial class ImportPasswordDialog : UserControl
{
    public ImportPasswordDialog()
    {
        InitializeComponent();
    }
 
    #region 密码可见性切换
 
    /// <summary>
    /// 密码框内容变化时同步到 ViewModel
    /// </summary>
    private void PwdBox_PasswordChanged(object sender, RoutedEventArgs e)
    {
        // Skipped when the DataContext is not an ImportPasswordDialogViewModel.
        if (DataContext is ImportPasswordDialogViewModel vm)
        {
            vm.Password = PwdBox.Password;
        }
    }
 
    /// <summary>
    /// 明文框内容变化时同步到 ViewModel
    /// </summary>
    private void PwdTxtBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (DataContext is ImportPasswordDialogViewModel vm)
        {
            vm.Password = PwdTxtBox.Text;
        }
    }
 
    /// <summary>
    /// 切换到明文显示
    /// </summary>
    private void PwdToggle_Checked(object sender, RoutedEventArgs e)
    {
        // 先同步当前密码到明文框
        PwdTxtBox.Text = PwdBox.Password;
        // The copy into PwdTxtBox just above raises PwdTxtBox_TextChanged, which writes the same
        // value to the view model, so switching modes leaves Password unchanged.
        PwdBox.Visibility = Visibility.Collapsed;
        PwdTxtBox.Visibility = Visibility.Visible;
        
        // 聚焦到明文框并将光标移到末尾
        PwdTxtBox.Focus();
        PwdTxtBox.CaretIndex = PwdTxtBox.Text.Length;
    }
 
    /// <summary>
    /// 切换回密码隐藏
    /// </summary>
    private void PwdToggle_Unchecked(object sender, RoutedEventArgs e)
    {
        // 先同步当前密码到密码框
        PwdBox.Password = PwdTxtBox.Text;
        PwdTxtBox.Visibility = Visibility.Collapsed;
        PwdBox.Visibility = Visibility.Visible;
        
        // 聚焦到密码框
        PwdBox.Focus();
    }
 
    #endregion
}
