/*
 * Code-behind for a user control whose only added state is TooltipContent, an object-typed
 * dependency property with a default of null, for the control's markup to consume.
 */
using System.Windows;
using System.Windows.Controls;

namespace AISuperBuild.Controls
{
    /// <summary>
    /// 信息提示图标，使用 "i" icon 并带有 tooltip
    /// </summary>
    public partial class InfoTooltipIcon : UserControl
    {
        public InfoTooltipIcon()
        {
            InitializeComponent();
        }

        /// <summary>
        /// tooltip 内容属性
        /// </summary>
        public object TooltipContent
        {
            get => GetValue(TooltipContentProperty);
            set => SetValue(TooltipContentProperty, value);
        }

        /// <summary>
        /// Typed as object so a caller can supply a plain string or any other content.
        /// </summary>
        public static readonly DependencyProperty TooltipContentProperty =
            DependencyProperty.Register(
                nameof(TooltipContent),
                typeof(object),
                typeof(InfoTooltipIcon),
                new PropertyMetadata(null));
    }
}
