using System.Windows.Controls;

namespace AISuperBuild.Views
{
    public partial class ConfigInfoView : UserControl
    {
        public ConfigInfoView()
        {
            // Loads the XAML layout, which is currently an empty Grid.
            InitializeComponent();
        }
    }
}
