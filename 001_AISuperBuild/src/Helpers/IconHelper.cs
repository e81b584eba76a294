/*
 * Defines an attached boolean IsSelected property, false by default, that XAML styles and triggers
 * can set and read on any dependency object.
 */
using System.Windows;

namespace AISuperBuild.Helpers
{
    internal class IconHelper
    {
        public static bool GetIsSelected(DependencyObject obj) =>
            (bool)obj.GetValue(IsSelectedProperty);

        public static void SetIsSelected(DependencyObject obj, bool value) =>
            obj.SetValue(IsSelectedProperty, value);

        public static readonly DependencyProperty IsSelectedProperty =
            DependencyProperty.RegisterAttached("IsSelected", typeof(bool), typeof(IconHelper), new PropertyMetadata(false));
    }
}
