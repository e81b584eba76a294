/*
 * Dialog user control whose code-behind only loads its XAML content.
 */
using System.Windows.Controls;

namespace AISuperBuild.Views.Dialogs
{
    public partial class WarningDialog : UserControl
    {
        public WarningDialog()
        {
            InitializeComponent();
        }
    }
}
