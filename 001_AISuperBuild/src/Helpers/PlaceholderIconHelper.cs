/*
 * Declares an attached Icon property of any type. It has a null default and no change callback, so
 * it only stores a value for styles or templates to read.
 */
using System.Windows;

namespace AISuperBuild.Helpers
{
    /// <summary>
    /// 附加属性辅助类：设置占位符图标
    /// </summary>
    public static class PlaceholderIconHelper
    {
        /// <summary>
        /// Typed object so a string, image or element can be attached alike.
        /// </summary>
        public static readonly DependencyProperty IconProperty =
            DependencyProperty.RegisterAttached(
                "Icon",
                typeof(object),
                typeof(PlaceholderIconHelper),
                new PropertyMetadata(null));

        public static object GetIcon(DependencyObject obj)
        {
            return obj.GetValue(IconProperty);
        }

        public static void SetIcon(DependencyObject obj, object value)
        {
            obj.SetValue(IconProperty, value);
        }
    }
}
