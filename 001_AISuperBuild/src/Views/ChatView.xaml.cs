/*
 * Handles two things for the chat view. Links clicked in rendered markdown open in the default
 * browser. Mouse-wheel input over the message list is passed on to the chat scroll viewer, so the
 * whole conversation scrolls as one.
 */
using AISuperBuild.ViewModels;
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace AISuperBuild.Views
{
    /// <summary>
    /// Interaction logic for ChatView.xaml
    /// </summary>
    public partial class ChatView : UserControl
    {
        public ChatView()
        {
            InitializeComponent();
        }

        private void Markdig_Hyperlink_RequestNavigate(object sender, ExecutedRoutedEventArgs e)
        {
            // Relative paths and schemes other than http and https are never started. The command
            // is still marked handled below either way, so nothing else processes the link.
            if (e.Parameter is string url
                && Uri.TryCreate(url, UriKind.Absolute, out var uri)
                && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
            {
                var psi = new ProcessStartInfo
                {
                    FileName = url,
                    UseShellExecute = true // Required to open the URL in the default browser
                };
                Process.Start(psi);
            }
            e.Handled = true;
        }

        private void ItemsControl_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            // A wheel event that an earlier handler already marked handled is left alone.
            if (!e.Handled)
            {
                // Marking the preview handled keeps the items control from consuming the wheel. A
                // new MouseWheel event with the same device, timestamp and delta is then raised on
                // the scroll viewer.
                e.Handled = true;
                var eventArg = new MouseWheelEventArgs(e.MouseDevice, e.Timestamp, e.Delta)
                {
                    RoutedEvent = UIElement.MouseWheelEvent,
                    Source = sender
                };
                ChatScrollViewer.RaiseEvent(eventArg);
            }
        }

        private void ChatScrollViewer_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (e.WidthChanged)
            {
                double newWidth = e.NewSize.Width;
            }
        }

        private void ChatBorder_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (e.WidthChanged)
            {
                double newWidth = e.NewSize.Width;
            }
        }
    }
}
