/*
 * Code-behind for a user control whose constructor only builds the UI declared in XAML.
 */
using System.Windows.Controls;

namespace AISuperBuild.Views
{
    public partial class ConfigInfoView : UserControl
    {
        public ConfigInfoView()
        {
            InitializeComponent();
        }
    }
}
