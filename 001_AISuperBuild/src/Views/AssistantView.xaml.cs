/*
 * Code-behind for a WPF user control whose constructor just builds the content declared in its
 * XAML.
 */
using System.Reflection.Metadata.Ecma335;
using System.Windows;
using System.Windows.Controls;

namespace AISuperBuild.Views
{
    public partial class AssistantView : UserControl
    {
        public AssistantView()
        {
            InitializeComponent();
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {

        }
    }
}
