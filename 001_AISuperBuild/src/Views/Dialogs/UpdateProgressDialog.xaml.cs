/*
 * Dialog user control code-behind that only loads its XAML content.
 */
using System.Windows.Controls;

namespace AISuperBuild.Views.Dialogs
{
    public partial class UpdateProgressDialog : UserControl
    {
        public UpdateProgressDialog()
        {
            InitializeComponent();
        }
    }
}
