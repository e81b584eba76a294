using AISuperBuild.Localization;
using System.Windows;
using System.Windows.Controls;

namespace AISuperBuild.Views
{
    /// <summary>
    /// The main window's left bar (DataContext: MainViewModel): chat, configuration and About.
    /// </summary>
    public partial class SidebarView : UserControl
    {
        public static readonly DependencyProperty IsExpandedProperty =
            DependencyProperty.Register(nameof(IsExpanded), typeof(bool), typeof(SidebarView), new PropertyMetadata(true));

        /// <summary>
        /// Wide with labels when true; the main window collapses it when it gets narrow.
        /// </summary>
        public bool IsExpanded
        {
            get => (bool)GetValue(IsExpandedProperty);
            set => SetValue(IsExpandedProperty, value);
        }

        public SidebarView()
        {
            InitializeComponent();
        }

        private void AboutButton_Click(object sender, RoutedEventArgs e)
        {
            new ModalWindow(Window.GetWindow(this), LocalizationManager.Instance["SideBar_About"], new AboutView()).ShowDialog();
        }
    }
}
