/*
 * User control code-behind whose constructor only loads the XAML layout.
 */
using System.Windows;
using System.Windows.Controls;
 
namespace AISuperBuild.Views.Dialogs;
public partial class InfoDialog : UserControl
 
{
    public InfoDialog()
    {
        InitializeComponent();
    }
}
