/*
 * Code-behind for a WPF user control. Clicking the grid background drops keyboard focus, and an
 * options button opens its context menu right-aligned beneath it. Crossing a width of 1000 swaps
 * between the normal and compact action panels.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace AISuperBuild.Views.Configuration;

public partial class KnowledgeBaseView : UserControl
{
    public KnowledgeBaseView()
    {
        InitializeComponent();
    }
    private void Grid_MouseDown(object sender, MouseButtonEventArgs e)
    {
        Keyboard.ClearFocus();
    }
    private void OptionsButton_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is not Button button) return;
        if (button.ContextMenu is not { } contextMenu) return;
        contextMenu.PlacementTarget = button;
        contextMenu.Placement = PlacementMode.Bottom;
        RoutedEventHandler? onLoaded = null;
        onLoaded = (s, args) =>
        {
            // The handler removes itself first, so it runs once per opening and does not pile up
            // across repeated clicks.
            contextMenu.Loaded -= onLoaded;
            if (s is ContextMenu menu)
            {
                // This runs on Loaded because the menu's ActualWidth is only known after layout.
                // For example, a button 40 wide and a menu 160 wide give an offset of -120, which
                // lines up the two right edges.
                menu.HorizontalOffset = button.ActualWidth - menu.ActualWidth;
            }
        };
        contextMenu.Loaded += onLoaded;
        contextMenu.IsOpen = true;
        e.Handled = true;
    }
    private void UserControl_SizeChanged(object sender, SizeChangedEventArgs e)
    {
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
