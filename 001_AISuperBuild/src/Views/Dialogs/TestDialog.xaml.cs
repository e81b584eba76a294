/*
 * Dialog user control whose code-behind only loads its XAML content.
 */
using System.Windows.Controls;

namespace AISuperBuild.Views.Dialogs;

public partial class TestDialog : UserControl
{
    public TestDialog()
    {
        InitializeComponent();
    }
}
