using System.Windows.Input;

namespace AISuperBuild.Models
{
    /// <summary>
    /// 面包屑导航项模型类
    /// 表示导航路径中的单个节点，包含显示名称和导航命令
    /// </summary>
    public class BreadcrumbItem
    {
        /// <summary>
        /// 显示名称
        /// </summary>
        public string DisplayName { get; set; }
        
        /// <summary>
        /// 导航命令，用于点击时执行导航操作
        /// </summary>
        public ICommand NavigationCommand { get; set; }
    }
}
