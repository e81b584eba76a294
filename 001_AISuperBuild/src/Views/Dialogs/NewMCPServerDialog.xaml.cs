/*
 * Keeps a PasswordBox and the view model's ServerEnv in step by hand, because PasswordBox.Password
 * cannot be data-bound. On load the box is filled from the view model, and each later edit is
 * copied back. Both handlers do nothing unless the DataContext is that view model.
 */
using System.Windows;
using System.Windows.Controls;
using AISuperBuild.ViewModels.Dialogs;

namespace AISuperBuild.Views.Dialogs;

/// <summary>
/// NewMCPServerDialog.xaml 的交互逻辑
/// </summary>
public partial class NewMCPServerDialog : UserControl
{
    public NewMCPServerDialog()
    {
        InitializeComponent();
    }

    private void EnvPasswordBox_Loaded(object sender, RoutedEventArgs e)
    {
        if (DataContext is NewMCPServerDialogViewModel viewModel)
        {
            if (sender is PasswordBox passwordBox)
            {
                // 临时解除事件绑定，避免初始化时触发更新
                passwordBox.PasswordChanged -= EnvPasswordBox_PasswordChanged;
                passwordBox.Password = viewModel.ServerEnv;
                passwordBox.PasswordChanged += EnvPasswordBox_PasswordChanged;
            }
        }
    }

    private void EnvPasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
    {
        if (DataContext is NewMCPServerDialogViewModel viewModel)
        {
            if (sender is PasswordBox passwordBox)
            {
                // Copies the whole current text on every change, so ServerEnv mirrors the box
                // after each keystroke.
                viewModel.ServerEnv = passwordBox.Password;
            }
        }
    }
}
