/*
 * Depth-first search that returns the first descendant of type T. Each child is tested before its
 * subtree, and the starting object itself is never tested.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace AISuperBuild.Helpers
{
    public static class VisualTreeHelpers
    {
        public static T? FindVisualChild<T>(DependencyObject? obj) where T : DependencyObject
        {
            if (obj == null) return null;

            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(obj); i++)
            {
                var child = VisualTreeHelper.GetChild(obj, i);
                if (child is T t) return t;

                var childItem = FindVisualChild<T>(child);
                if (childItem != null) return childItem;
            }

            // Also reached for a null object or a tree with no matching descendant.
            return null;
        }
    }
}
