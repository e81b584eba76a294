/*
 * Code-behind for a WPF user control. Hyperlinks open their URI through the shell, and an options
 * button shows its context menu right-aligned under it. Below 1000 units of width the control
 * switches to the compact action panel.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Navigation;

namespace AISuperBuild.Views.Configuration;

public partial class ModelListView : UserControl
{
    public ModelListView()
    {
        InitializeComponent();
    }
    private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
    {
        // UseShellExecute hands the absolute URI to the system's default handler. Marking the
        // event handled stops the hyperlink from navigating on its own.
        Process.Start(new ProcessStartInfo
        {
            FileName = e.Uri.AbsoluteUri,
            UseShellExecute = true
        });
        e.Handled = true;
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
            // The handler unsubscribes on its first Loaded, so repeated clicks never stack
            // handlers.
            contextMenu.Loaded -= onLoaded;
            if (s is ContextMenu menu)
            {
                menu.HorizontalOffset = button.ActualWidth - menu.ActualWidth;
            }
        };
        contextMenu.Loaded += onLoaded;
        contextMenu.IsOpen = true;
        e.Handled = true;
    }

    private void UserControl_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        // At exactly 1000 the normal panel still shows, so only narrower widths use the compact
        // one.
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
