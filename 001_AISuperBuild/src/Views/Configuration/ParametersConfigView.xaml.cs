/*
 * Opens a button's context menu on left mouse press, below the button with right edges aligned.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace AISuperBuild.Views.Configuration
{
    public partial class ParametersConfigView : UserControl
    {
        public ParametersConfigView()
        {
            InitializeComponent();
        }

        private void OptionsButton_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (sender is not Button button) return;

            var ctx = button.ContextMenu;
            if (ctx is null) return;

            ctx.PlacementTarget = button;
            ctx.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;

            // Null first so the lambda can unsubscribe itself after one Loaded; the menu's
            // ActualWidth is known only once loaded.
            RoutedEventHandler? onLoaded = null;
            onLoaded = (s, args) =>
            {
                ctx.Loaded -= onLoaded;
                // Example: button 100 wide, menu 160 wide gives offset -60, moving the menu left.
                if (s is ContextMenu menu)
                    menu.HorizontalOffset = button.ActualWidth - menu.ActualWidth;
            };
            ctx.Loaded += onLoaded;

            ctx.IsOpen = true;
            e.Handled = true;
        }
    }
}
