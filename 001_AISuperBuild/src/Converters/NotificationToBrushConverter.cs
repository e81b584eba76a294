/*
 * Picks a solid brush for a notification. Info gets one colour pair and every other
 * NotificationType gets a second pair; within a pair, the parameter "Border" selects the border
 * shade and any other parameter selects the fill shade. Input that is not a NotificationType gives
 * a transparent brush.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;
using AISuperBuild.ViewModels.Configuration;

namespace AISuperBuild.Converters
{
    public class NotificationToBrushConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is NotificationType type)
            {
                var param = parameter as string;
                string colorHex;

                if (type == NotificationType.Info)
                {
                    colorHex = param == "Border" ? "#6FC371" : "#1E481F";
                }
                else // Error
                {
                    colorHex = param == "Border" ? "#E75B4B" : "#5A140C";
                }
                // A new brush is parsed from the hex string on each call.
                return new SolidColorBrush((Color)ColorConverter.ConvertFromString(colorHex));
            }
            return Brushes.Transparent;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
