/*
 * Code-behind for a WPF user control that only loads its XAML content.
 */
using System.Windows.Controls;

namespace AISuperBuild.Views.Configuration
{
    public partial class CancelCheckView : UserControl
    {
        public CancelCheckView()
        {
            InitializeComponent();
        }
    }
}
