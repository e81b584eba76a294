/*
 * Maps a bool to Visibility for WPF bindings, where true gives Visible and false, null or non-bool
 * gives Collapsed, unless the parameter is "Inverse" (any case).
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace AISuperBuild.Converters;

public class BooleanToVisibilityConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        var isVisible = value is bool b && b;
        
        // 检查 ConverterParameter 是否包含 "Inverse"
        if (parameter is string pStr && pStr.Equals("Inverse", StringComparison.OrdinalIgnoreCase))
        {
            isVisible = !isVisible;
        }

        return isVisible ? Visibility.Visible : Visibility.Collapsed;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Only Visible converts back to true; Hidden and Collapsed both give false, and the
        // "Inverse" parameter is ignored here, so an inverted binding does not round-trip.
        return value is Visibility v && v == Visibility.Visible;
    }
}
