/*
 * Declares two attached double properties, ContentWidth and InputMaxWidth, with no change
 * callbacks. They only carry layout values that styles and bindings read.
 */
using System.Reflection.Metadata.Ecma335;
using System.Windows;


namespace AISuperBuild.Helpers
{
    public class ResponsiveHelper : DependencyObject
    {
        /// <summary>
        /// NaN is the default so that an unset value, when bound to a Width, means automatic sizing
        /// in WPF.
        /// </summary>
        public static readonly DependencyProperty ContentWidthProperty =
            DependencyProperty.RegisterAttached(
            "ContentWidth",
            typeof(double),
            typeof(ResponsiveHelper),
            new PropertyMetadata(double.NaN));

        public static void SetContentWidth(DependencyObject element, double value)
        {
            element.SetValue(ContentWidthProperty, value);

        }

        public static double GetContentWidth(DependencyObject element)
        {
            return (double)element.GetValue(ContentWidthProperty);
        }

        public static readonly DependencyProperty InputMaxWidthProperty =
            DependencyProperty.RegisterAttached(
               "InputMaxWidth",
               typeof(double),
               typeof(ResponsiveHelper),
               new PropertyMetadata(904.0));

        public static void SetInputMaxWidth(DependencyObject element, double value)
        {
            element.SetValue(InputMaxWidthProperty, value);
        }
        public static double GetInputMaxWidth(DependencyObject element)
        {
            return (double)element.GetValue(InputMaxWidthProperty);
        }
    }
}
