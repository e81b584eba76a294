/*
 * Code-behind that only builds this control's XAML-defined content.
 */
using System.Windows.Controls;

namespace AISuperBuild.Views.Configuration {
    public partial class LoadConfigDialogView : UserControl {
        public LoadConfigDialogView() {
            InitializeComponent();
        }
    }
}
