using System.Windows.Controls;

namespace AISuperBuild.Views.Dialogs
{
    /// <summary>
    /// First-run setup dialog (OneTimeSetupDialogViewModel): licences, then a fresh setup or an import.
    /// </summary>
    public partial class OneTimeSetupDialog : UserControl
    {
        public OneTimeSetupDialog()
        {
            InitializeComponent();
        }
    }
}
