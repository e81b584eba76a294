using System.Windows;
using System.Windows.Controls;

namespace AISuperBuild
{
    /// <summary>
    /// Interaction logic for ModalWindow.xaml
    /// </summary>
    public partial class ModalWindow : Window
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ModalWindow"/> class.
        /// </summary>
        /// <param name="owner">The owner.</param>
        /// <param name="header">The header.</param>
        /// <param name="content">The content.</param>
        /// <param name="buttonText">The button text.</param>
        /// <param name="showFooter">The show footer.</param>
        public ModalWindow(Window owner, string header, UIElement content, string buttonText = "OK", bool showFooter = true)
        {
            // InitializeComponent must run first, because HeaderText, ModalContentPresenter,
            // CloseButton and FooterBorder are null until the XAML loads.
            InitializeComponent();
            // The owner is needed for CenterOwner placement and to keep the dialog above its
            // parent.
            Owner = owner;

            HeaderText.Text = header;
            ModalContentPresenter.Content = content;
            CloseButton.Content = buttonText;

            // Without a footer there is no confirm button, so closing leaves DialogResult unset
            // and ShowDialog returns false.
            if (!showFooter)
            {
                FooterBorder.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Handles the Click event of the CloseButton control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="RoutedEventArgs"/> instance containing the event data.</param>
        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            // DialogResult may only be set when the window was opened with ShowDialog; otherwise
            // WPF throws InvalidOperationException.
            DialogResult = true;
            Close();
        }
    }
}
