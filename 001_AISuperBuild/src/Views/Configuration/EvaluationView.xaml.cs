/*
 * Code-behind for a WPF user control that builds its XAML-defined content, opens an options
 * button's context menu directly under that button with their right edges lined up, and shows one
 * of two action panels depending on the control's width.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace AISuperBuild.Views.Configuration {
    public partial class EvaluationView : UserControl {
        public EvaluationView() {
            InitializeComponent();
        }

        private void OptionsButton_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) {
            if (sender is not Button button || button.ContextMenu is not ContextMenu menu) {
                return;
            }
            menu.PlacementTarget = button;
            menu.Placement = PlacementMode.Bottom;
            RoutedEventHandler? onLoaded = null;
            // The handler detaches itself so it runs only once per opening, and it waits for
            // Loaded because the menu's ActualWidth is measured by then; e.g. a 40-wide button and
            // a 160-wide menu give an offset of -120.
            onLoaded = (s, args) => {
                menu.Loaded -= onLoaded;
                if (s is ContextMenu opened) {
                    opened.HorizontalOffset = button.ActualWidth - opened.ActualWidth;
                }
            };
            menu.Loaded += onLoaded;
            menu.IsOpen = true;
            e.Handled = true;
        }

        private void UserControl_SizeChanged(object sender, SizeChangedEventArgs e) {
            // Below 1000 units wide the compact panel replaces the normal one.
            bool compact = e.NewSize.Width < 1000;
            NormalActionPanel.Visibility = compact ? Visibility.Collapsed : Visibility.Visible;
            CompactActionPanel.Visibility = compact ? Visibility.Visible : Visibility.Collapsed;
        }
    }
}
