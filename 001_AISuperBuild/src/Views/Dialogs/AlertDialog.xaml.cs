/*
 * Code-behind for the alert dialog view; it only loads its XAML.
 */
using System.Windows.Controls;

namespace AISuperBuild.Views.Dialogs
{
    public partial class AlertDialog : UserControl
    {
        public AlertDialog()
        {
            InitializeComponent();
        }
    }
}
