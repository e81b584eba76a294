/*
 * Code-behind for a user control that adds no logic of its own beyond its constructor.
 */
using System.Windows.Controls;

namespace AISuperBuild.Views
{
    public partial class ChatHistoryPanelView : UserControl
    {
        public ChatHistoryPanelView()
        {
            // Loads the XAML layout.
            InitializeComponent();
        }
    }
}
