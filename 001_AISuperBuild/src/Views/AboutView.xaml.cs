/*
 * Once, at construction, the version string from AppVersionHelper is shown after a fixed label.
 * Clicking a hyperlink opens a modal license dialog, passing it the hyperlink's Tag string.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using AISuperBuild.Helpers;

namespace AISuperBuild.Views
{
    /// <summary>
    /// Interaction logic for AboutView.xaml
    /// </summary>
    public partial class AboutView : UserControl
    {
        public AboutView()
        {
            InitializeComponent();

            string version = AppVersionHelper.GetDisplayVersionString();
            appVersion.Text = "BRIVERIA AI SuperBuild app version: " + version;
        }

        private void OpenSourceLicenseClick(object sender, RoutedEventArgs e)
        {
            // Only a Hyperlink sender whose Tag holds a string opens a dialog. Any other sender or
            // tag does nothing.
            if (sender is Hyperlink hyperlink && hyperlink.Tag is string tagValue)
            {
                // Owning the dialog by the main window lets CenterOwner place it over that window.
                // ShowDialog blocks until the dialog is closed.
                var dialog = new OpenSourceLicenseInfo(tagValue)
                {
                    WindowStartupLocation = WindowStartupLocation.CenterOwner,
                    Owner = Application.Current.MainWindow
                };
                dialog.ShowDialog();
            }
        }

    }
}
