/*
 * Turns a boolean into one of two display labels for WPF bindings, and turns the "Knowledge Base
 * Only" label back into true.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace AISuperBuild.Converters
{
    public class KnowledgeBaseUsageConverter : IValueConverter
    {
        private const string Hybrid = "Hybrid";
        private const string KnowledgeBaseOnly = "Knowledge Base Only";

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is bool isKbOnly)
            {
                return isKbOnly ? KnowledgeBaseOnly : Hybrid;
            }
            // Null and any non-bool value also show as Hybrid.
            return Hybrid; // Default or error case
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Any other string, a case variant or null gives false.
            return value is string strValue && strValue == KnowledgeBaseOnly;
        }
    }
}
