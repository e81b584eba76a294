/*
 * Code-behind for a dialog user control; its constructor only loads the XAML layout and adds no
 * other logic.
 */
using System.Windows;
using System.Windows.Controls;
using AISuperBuild.ViewModels.Dialogs;
using Microsoft.Win32;

namespace AISuperBuild.Views.Dialogs
{
    public partial class VLMAssistantConfigDialog : UserControl
    {
        public VLMAssistantConfigDialog()
        {
            InitializeComponent();
        }
    }
}
