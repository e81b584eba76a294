/*
 * Returns path data as a plain string for a notification icon. Info gets the string labelled
 * CheckMarkCircle, and every other NotificationType value gets the one labelled ErrorCross, so an
 * enum member added later would also get the ErrorCross icon. Input that is not a NotificationType
 * gives null. The string is not parsed here; that is left to whatever receives the bound value.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using AISuperBuild.ViewModels.Configuration;

namespace AISuperBuild.Converters
{
    public class NotificationToIconConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is NotificationType type)
            {
                // CheckMarkCircle
                if (type == NotificationType.Info)
                {
                    return "M9 0C13.97 0 18 4.03 18 9C18 13.97 13.97 18 9 18C4.03 18 0 13.97 0 9C0 4.03 4.03 0 9 0ZM9 1C4.59 1 1 4.59 1 9C1 13.41 4.59 17 9 17C13.41 17 17 13.41 17 9C17 4.59 13.41 1 9 1ZM14.8535 6.35352L7.85352 13.3535C7.66036 13.5467 7.34843 13.5486 7.15234 13.3584L3.15234 9.47852L3.84766 8.76074L7.49512 12.2979L14.1465 5.64648L14.8535 6.35352Z";
                }
                else 
                {
                    // ErrorCross
                    return "M9 0C13.97 0 18 4.03 18 9C18 13.97 13.97 18 9 18C4.03 18 0 13.97 0 9C0 4.03 4.03 0 9 0ZM9 1C4.59 1 1 4.59 1 9C1 13.41 4.59 17 9 17C13.41 17 17 13.41 17 9C17 4.59 13.41 1 9 1ZM12.8535 5.85352L9.70703 9L12.8535 12.1465L12.1465 12.8535L9 9.70703L5.85352 12.8535L5.14648 12.1465L8.29297 9L5.14648 5.85352L5.85352 5.14648L9 8.29297L12.1465 5.14648L12.8535 5.85352Z";
                }
            }
            // Null rather than a string, so non-notification input supplies no path at all.
            return null;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // One-way only; a binding that writes back would throw.
            throw new NotImplementedException();
        }
    }
}
