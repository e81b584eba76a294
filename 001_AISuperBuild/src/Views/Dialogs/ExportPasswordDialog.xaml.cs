/*
 * Code-behind for a password and confirm-password entry that pushes what the user types into
 * ExportPasswordDialogViewModel, since PasswordBox.Password is not a dependency property and
 * cannot be data-bound. Each field has a PasswordBox and a plain TextBox sharing one slot, with
 * only one visible at a time. The toggle handlers copy the text across, swap visibility and move
 * focus, and both controls' change handlers write the same view model property, so whichever
 * control is visible keeps it current.
 */
using System.Windows;
using System.Windows.Controls;
using AISuperBuild.ViewModels.Dialogs;
 
namespace AISuperBuild.Views.Dialogs;
 
/// <summary>
/// 导出密码输入对话框
/// </summary>
public partial class ExportPasswordDialog : UserControl
{
    public ExportPasswordDialog()
    {
        InitializeComponent();
    }
 
    #region 密码可见性切换
 
    /// <summary>
    /// 密码框内容变化时同步到 ViewModel
    /// </summary>
    private void PwdBox_PasswordChanged(object sender, RoutedEventArgs e)
    {
        if (DataContext is ExportPasswordDialogViewModel vm)
        {
            // Setting PwdBox.Password in PwdToggle_Unchecked also raises this handler, so the view
            // model receives the same text again.
            vm.Password = PwdBox.Password;
        }
    }
 
    /// <summary>
    /// 明文框内容变化时同步到 ViewModel
    /// </summary>
    private void PwdTxtBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (DataContext is ExportPasswordDialogViewModel vm)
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
        PwdBox.Visibility = Visibility.Collapsed;
        PwdTxtBox.Visibility = Visibility.Visible;
        
        // 聚焦到明文框并将光标移到末尾
        PwdTxtBox.Focus();
        // Putting the caret after the last character lets the user keep typing where they left off
        // rather than at the start.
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
 
    /// <summary>
    /// 确认密码框内容变化时同步到 ViewModel
    /// </summary>
    private void ConfirmPwdBox_PasswordChanged(object sender, RoutedEventArgs e)
    {
        if (DataContext is ExportPasswordDialogViewModel vm)
        {
            // When the DataContext is not an ExportPasswordDialogViewModel, the typed text stays
            // only in the control.
            vm.ConfirmPassword = ConfirmPwdBox.Password;
        }
    }
 
    /// <summary>
    /// 确认明文框内容变化时同步到 ViewModel
    /// </summary>
    private void ConfirmPwdTxtBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (DataContext is ExportPasswordDialogViewModel vm)
        {
            vm.ConfirmPassword = ConfirmPwdTxtBox.Text;
        }
    }
 
    /// <summary>
    /// 确认密码切换到明文显示
    /// </summary>
    private void ConfirmPwdToggle_Checked(object sender, RoutedEventArgs e)
    {
        // 先同步当前确认密码到明文框
        ConfirmPwdTxtBox.Text = ConfirmPwdBox.Password;
        ConfirmPwdBox.Visibility = Visibility.Collapsed;
        ConfirmPwdTxtBox.Visibility = Visibility.Visible;
        
        // 聚焦到明文框并将光标移到末尾
        ConfirmPwdTxtBox.Focus();
        ConfirmPwdTxtBox.CaretIndex = ConfirmPwdTxtBox.Text.Length;
    }
 
    /// <summary>
    /// 确认密码切换回密码隐藏
    /// </summary>
    private void ConfirmPwdToggle_Unchecked(object sender, RoutedEventArgs e)
    {
        // 先同步当前确认密码到密码框
        ConfirmPwdBox.Password = ConfirmPwdTxtBox.Text;
        // Setting ConfirmPwdBox.Password above raises ConfirmPwdBox_PasswordChanged, so the view
        // model is updated before the controls swap.
        ConfirmPwdTxtBox.Visibility = Visibility.Collapsed;
        ConfirmPwdBox.Visibility = Visibility.Visible;
        
        // 聚焦到密码框
        ConfirmPwdBox.Focus();
    }
 
    #endregion
}
