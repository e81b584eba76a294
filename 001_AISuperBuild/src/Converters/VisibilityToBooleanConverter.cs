/*
 * Maps Visibility.Visible to true, and any other Visibility or non-Visibility input to false.
 * Converting back, true gives Visible and anything else Collapsed, so Hidden does not survive a
 * round trip.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace AISuperBuild.Converters
{
    /// <summary>
    /// Visibility 到 Boolean 转换器
    /// </summary>
    public class VisibilityToBooleanConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value is Visibility visibility && visibility == Visibility.Visible;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value is bool boolean && boolean ? Visibility.Visible : Visibility.Collapsed;
        }
    }
}
