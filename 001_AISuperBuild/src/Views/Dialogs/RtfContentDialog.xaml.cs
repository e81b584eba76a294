/*
 * Code-behind for a dialog user control; its constructor only loads the XAML layout.
 */
using System.Windows;
using System.Windows.Controls;
using AISuperBuild.ViewModels.Dialogs;

namespace AISuperBuild.Views.Dialogs
{
    public partial class RtfContentDialog : UserControl
    {
        public RtfContentDialog()
        {
            InitializeComponent();
        }
    }
}
