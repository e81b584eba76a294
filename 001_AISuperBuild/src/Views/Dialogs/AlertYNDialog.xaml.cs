/*
 * Code-behind for the yes/no alert view; it only loads its XAML.
 */
using System.Windows.Controls;

namespace AISuperBuild.Views.Dialogs
{
    public partial class AlertYNDialog : UserControl
    {
        public AlertYNDialog()
        {
            InitializeComponent();
        }
    }
}
