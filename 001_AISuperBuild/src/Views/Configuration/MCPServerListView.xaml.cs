/*
 * Code-behind for a WPF user control that builds its XAML-defined content and handles three
 * interactions. An options button opens its context menu below the button with the right edges
 * lined up. A help icon opens a help page through the shell. A width under 1000 units swaps the
 * normal action panel for a compact one.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace AISuperBuild.Views.Configuration {
    public partial class MCPServerListView : UserControl {
        public MCPServerListView() {
            InitializeComponent();
        }

        private void OptionsButton_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) {
            if (sender is not Button button || button.ContextMenu is not ContextMenu menu) {
                return;
            }
            menu.PlacementTarget = button;
            menu.Placement = PlacementMode.Bottom;
            RoutedEventHandler? onLoaded = null;
            // The handler detaches itself so it runs once per opening, and it runs on Loaded
            // because the menu's ActualWidth is only known after layout.
            onLoaded = (s, args) => {
                menu.Loaded -= onLoaded;
                if (s is ContextMenu opened) {
                    opened.HorizontalOffset = button.ActualWidth - opened.ActualWidth;
                }
            };
            menu.Loaded += onLoaded;
            menu.IsOpen = true;
            // Marking the click handled stops it routing further once the menu is open.
            e.Handled = true;
        }

        private void HelpIcon_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) {
            string helpUrl = "https://help.example/How-To-Setup-AI-SuperBuild-MCP-Server";
            try {
                // UseShellExecute lets the operating system open the address with its default
                // handler. Any launch failure is swallowed, so a click never throws.
                Process.Start(new ProcessStartInfo { FileName = helpUrl, UseShellExecute = true });
            } catch (Exception) {
            }
        }

        private void UserControl_SizeChanged(object sender, SizeChangedEventArgs e) {
            bool compact = e.NewSize.Width < 1000;
            NormalActionPanel.Visibility = compact ? Visibility.Collapsed : Visibility.Visible;
            CompactActionPanel.Visibility = compact ? Visibility.Visible : Visibility.Collapsed;
        }
    }
}
