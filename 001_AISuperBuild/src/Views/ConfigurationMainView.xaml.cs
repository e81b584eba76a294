/*
 * Switches the configuration view between a wide layout with a fixed sidebar and a narrow layout
 * where the sidebar becomes a drawer opened by a menu button, and also shows the import/export
 * context menu. Grid_SizeChanged sets the layout on each resize, and MenuButton_Click and the
 * overlay click open and close the drawer. _wasWide lets the size handler tell a crossing into
 * narrow mode apart from a resize that stays narrow.
 */
using System.Windows;
using System.Windows.Controls;

namespace AISuperBuild.Views
{
    public partial class ConfigurationMainView : UserControl
    {
        /// <summary>
        /// Starts true, so the first narrow size seen is treated as a switch from wide and hides
        /// the drawer.
        /// </summary>
        private bool _wasWide = true;

        public ConfigurationMainView()
        {
            InitializeComponent();
        }

        private void Grid_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // 1440 pixels is the breakpoint, and MenuButton_Click compares ActualWidth against the
            // same value.
            bool isWide = e.NewSize.Width >= 1440;

            if (isWide)
            {
                SidebarColumn.Width = new GridLength(314);
                SidebarBorder.SetValue(Grid.ColumnSpanProperty, 1);
                SidebarBorder.Visibility = Visibility.Visible;
                DesktopBackButton.Visibility = Visibility.Visible;
                ResponsiveHeader.Visibility = Visibility.Collapsed;
                MobileOverlay.Visibility = Visibility.Collapsed;
            }
            else
            {
                SidebarColumn.Width = new GridLength(0);
                // Spanning both columns lets the sidebar, when opened as a drawer, lie over the
                // content column while its own column is zero wide.
                SidebarBorder.SetValue(Grid.ColumnSpanProperty, 2);
                DesktopBackButton.Visibility = Visibility.Collapsed;
                ResponsiveHeader.Visibility = Visibility.Visible;

                // The drawer is hidden only on the switch from wide. For example, resizing from
                // 1600 to 1200 closes it, but resizing from 1200 to 1100 keeps open a drawer the
                // user opened.
                if (_wasWide)
                {
                    SidebarBorder.Visibility = Visibility.Collapsed;
                    MobileOverlay.Visibility = Visibility.Collapsed;
                }
            }
            _wasWide = isWide;
        }

        private void MenuButton_Click(object sender, RoutedEventArgs e)
        {
            if (this.ActualWidth < 1440)
            {
                // The overlay is shown and hidden together with the sidebar, so clicking outside
                // the open drawer closes it through MobileOverlay_MouseLeftButtonDown.
                bool isOpen = SidebarBorder.Visibility == Visibility.Visible;
                SidebarBorder.Visibility = isOpen ? Visibility.Collapsed : Visibility.Visible;
                MobileOverlay.Visibility = isOpen ? Visibility.Collapsed : Visibility.Visible;
            }
        }

        private void MobileOverlay_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            SidebarBorder.Visibility = Visibility.Collapsed;
            MobileOverlay.Visibility = Visibility.Collapsed;
        }

        private void ImportExportBtn_Click(object sender, RoutedEventArgs e)
        {
            var button = sender as Button;
            if (button?.FindResource("ImportExportMenu") is ContextMenu menu && button != null)
            {
                menu.PlacementTarget = button;
                menu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
                menu.VerticalOffset = 0;
                menu.HorizontalOffset = 13;

                // Menu_Closed clears this Tag, so it marks the button only while the menu is open.
                button.Tag = "MenuOpen";
                
                // 釋放舊事件，避免重複綁定
                menu.Closed -= Menu_Closed;
                menu.Closed += Menu_Closed;

                menu.IsOpen = true;
            }
        }

        private void Menu_Closed(object? sender, RoutedEventArgs e)
        {
            // Clears the Tag of the named ImportExportBtn, not of the sender.
            if (ImportExportBtn != null)
            {
                ImportExportBtn.Tag = null;
            }
        }
    }
}
