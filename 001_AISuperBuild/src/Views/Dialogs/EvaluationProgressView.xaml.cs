/*
 * Code-behind that runs its EvaluationProgressViewModel's LoadedCommand once the view first loads,
 * so the view model can start its work without the view knowing what that work is.
 */
using System.Windows;
using System.Windows.Controls;
using AISuperBuild.ViewModels.Dialogs;
 
namespace AISuperBuild.Views.Dialogs;
 
public partial class EvaluationProgressView : UserControl
{
    public EvaluationProgressView()
    {
        InitializeComponent();
        
        // 在视图加载完成后自动触发加载
        Loaded += EvaluationProgressView_Loaded;
    }
    
    private void EvaluationProgressView_Loaded(object sender, RoutedEventArgs e)
    {
        // 只执行一次
        Loaded -= EvaluationProgressView_Loaded;
        
        // 获取 ViewModel 并执行加载命令
        if (DataContext is EvaluationProgressViewModel vm && vm.LoadedCommand != null)
        {
            // Nothing runs if the DataContext is another type, the command is null, or CanExecute
            // returns false.
            if (vm.LoadedCommand.CanExecute(null))
            {
                vm.LoadedCommand.Execute(null);
            }
        }
    }
}
