/*
 * Code-behind for a WPF user control that opens a button's context menu below the button with its
 * right edge lined up to the button's right edge. It also swaps between two action panels
 * depending on the control's width.
 */
using System.Windows;
using System.Windows.Controls;

namespace AISuperBuild.Views.Configuration;

/// <summary>
/// AIAssistantListView.xaml 的交互逻辑
/// </summary>
public partial class AIAssistantListView : UserControl
{
    public AIAssistantListView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// The horizontal offset needs the menu's own width, which is only known once the menu has been
    /// laid out, so it is set in a one-shot Loaded handler attached before IsOpen is set.
    /// </summary>
    private void OptionsButton_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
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
                // Detaching first keeps repeated clicks from stacking handlers; for example, a
                // 40-wide button and a 160-wide menu give an offset of -120, shifting the menu
                // left.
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
        // The threshold is strict: a width of 999 shows only the compact panel, while 1000 or more
        // shows the normal one.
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
