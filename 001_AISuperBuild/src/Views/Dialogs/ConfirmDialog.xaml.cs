/*
 * Code-behind for the confirmation dialog view; it only loads its XAML.
 */
using System.Windows.Controls;

namespace AISuperBuild.Views.Dialogs
{
    public partial class ConfirmDialog : UserControl
    {
        public ConfirmDialog()
        {
            InitializeComponent();
        }
    }
}
