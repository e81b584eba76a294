/*
 * Code-behind for the password settings view; it only loads its XAML layout.
 */
using AISuperBuild.Services;
using System.Windows.Controls;

namespace AISuperBuild.Views.Configuration
{
    public partial class PasswordSettingView : UserControl
    {
        public PasswordSettingView()
        {
            InitializeComponent();
        }
    }
}
