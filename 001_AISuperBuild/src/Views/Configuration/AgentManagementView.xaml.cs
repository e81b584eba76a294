/*
 * Code-behind for a WPF user control with two ways to open a button's context menu below it. One
 * keeps the menu's left edge at the button's left edge; the other shifts the menu so both right
 * edges line up. A width check toggles between a normal and a compact action panel.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace AISuperBuild.Views.Configuration;

/// <summary>
/// AgentManagementView.xaml 的交互逻辑
/// </summary>
public partial class AgentManagementView : UserControl
{
    public AgentManagementView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Opens the menu directly below the button with no offset adjustment, so a menu wider than the
    /// button extends past the button's right edge.
    /// </summary>
    private void OptionsButton_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is Button button && button.ContextMenu != null)
        {
            // 设置菜单的打开位置为按钮的左下角
            button.ContextMenu.PlacementTarget = button;
            button.ContextMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
            button.ContextMenu.IsOpen = true;
            e.Handled = true;  // 阻止事件冒泡
        }
    }
    
    /// <summary>
    /// 处理选项按钮的点击事件，将上下文菜单右侧边缘对齐到按钮右侧边缘
    /// </summary>
    private void OptionsButton_MouseLeftButtonDown_AlignRight(object sender, MouseButtonEventArgs e)
    {
        // Uses the same placement as the plain handler, but the offset depends on the menu's
        // ActualWidth, which exists only after layout; that is why the Loaded handler is attached
        // before the menu is opened.
        if (sender is Button button && button.ContextMenu != null)
        {
            var contextMenu = button.ContextMenu;
            // 设置菜单的打开位置为按钮的左下角
            contextMenu.PlacementTarget = button;
            contextMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
            
            // 菜单打开后，调整位置以将其右侧边缘对齐到按钮右侧边缘
            RoutedEventHandler? onLoaded = null;
            onLoaded = (s, args) =>
            {
                // Removing itself inside the handler makes it run once per opening; a 32-wide
                // button and a 200-wide menu yield an offset of -168.
                contextMenu.Loaded -= onLoaded;
                if (s is ContextMenu menu)
                {
                    // 计算偏移量，将菜单右侧边缘对齐到按钮右侧边缘
                    // 正值向右偏移，负值向左偏移
                    menu.HorizontalOffset = button.ActualWidth - menu.ActualWidth;
                }
            };
            contextMenu.Loaded += onLoaded;
            
            contextMenu.IsOpen = true;
            e.Handled = true;  // 阻止事件冒泡
        }
    }
    
    private void UserControl_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        // The threshold is strict: a width of 999 shows the compact panel, and 1000 shows the
        // normal one.
        if (e.NewSize.Width < 1000)
        {
            NormalActionPanel.Visibility = Visibility.Collapsed;
            CompactActionPanel.Visibility = Visibility.Visible;
        }
        else
        {
            NormalActionPanel.Visibility = Visibility.Visible;
            CompactActionPanel.Visibility = Visibility.Collapsed;
        }
    }
}
