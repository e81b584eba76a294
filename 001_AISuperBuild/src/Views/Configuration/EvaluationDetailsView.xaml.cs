/*
 * User control code-behind whose constructor just loads the XAML layout and adds no logic.
 */
using System.Windows.Controls;

namespace AISuperBuild.Views.Configuration;

/// <summary>
/// EvaluationDetailsView.xaml 的交互逻辑
/// </summary>
public partial class EvaluationDetailsView : UserControl
{
    public EvaluationDetailsView()
    {
        InitializeComponent();
    }
}
