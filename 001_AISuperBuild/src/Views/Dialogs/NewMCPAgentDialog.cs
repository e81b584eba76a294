/*
 * User control code-behind whose constructor only loads the XAML layout.
 */
using System.Windows;
using System.Windows.Controls;
 
namespace AISuperBuild.Views.Dialogs;
 
public partial class NewMCPAgentDialog : UserControl
{
    public NewMCPAgentDialog()
    {
        InitializeComponent();
    }
}
