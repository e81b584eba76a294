using System.Windows;
using System.Windows.Media;

namespace AISuperBuild.Helpers
{
    /// <summary>
    /// Button Helper
    /// </summary>
    public class ButtonHelper
    {
        /// <summary>
        /// MouseOverBackground dependency property
        /// </summary>
        public static readonly DependencyProperty MouseOverBackgroundProperty =
            DependencyProperty.RegisterAttached("MouseOverBackground", typeof(Brush), typeof(ButtonHelper), new PropertyMetadata(null));

        /// <summary>
        /// MouseOverForeground dependency property
        /// </summary>
        public static readonly DependencyProperty MouseOverForegroundProperty =
            DependencyProperty.RegisterAttached("MouseOverForeground", typeof(Brush), typeof(ButtonHelper), new PropertyMetadata(null));

        /// <summary>
        /// PressedBackground dependency property
        /// </summary>
        public static readonly DependencyProperty PressedBackgroundProperty =
            DependencyProperty.RegisterAttached("PressedBackground", typeof(Brush), typeof(ButtonHelper), new PropertyMetadata(null));

        /// <summary>
        /// PressedForeground dependency property
        /// </summary>
        public static readonly DependencyProperty PressedForegroundProperty =
            DependencyProperty.RegisterAttached("PressedForeground", typeof(Brush), typeof(ButtonHelper), new PropertyMetadata(null));

        /// <summary>
        /// MouseOverBorderBrush dependency property
        /// </summary>
        public static readonly DependencyProperty MouseOverBorderBrushProperty =
            DependencyProperty.RegisterAttached("MouseOverBorderBrush", typeof(Brush), typeof(ButtonHelper), new PropertyMetadata(null));

        /// <summary>
        /// PressedBorderBrush dependency property
        /// </summary>
        public static readonly DependencyProperty PressedBorderBrushProperty =
            DependencyProperty.RegisterAttached("PressedBorderBrush", typeof(Brush), typeof(ButtonHelper), new PropertyMetadata(null));

        /// <summary>
        /// CornerRadius dependency property
        /// </summary>
        public static readonly DependencyProperty CornerRadiusProperty =
            DependencyProperty.RegisterAttached("CornerRadius", typeof(CornerRadius), typeof(ButtonHelper), new PropertyMetadata(new CornerRadius(0)));

        /// <summary>
        /// Sets the mouse over background for a specified button
        /// </summary>
        /// <param name="element">button on which to set the property</param>
        /// <param name="value">brush value to be set as mouse over background</param>
        public static void SetMouseOverBackground(DependencyObject element, Brush value)
        {
            // XAML finds this attached property through the Set/Get pair, whose names must match
            // the registered "MouseOverBackground"; renaming either breaks markup that sets it.
            element.SetValue(MouseOverBackgroundProperty, value);
        }

        /// <summary>
        /// Gets the mouse over background from a specified button
        /// </summary>
        /// <param name="element">button from which to get mouse over background</param>
        /// <returns>brush value of mouse over background</returns>
        public static Brush GetMouseOverBackground(DependencyObject element)
        {
            // Returns null when nothing was set, since the registered default is null; templates
            // reading this get null rather than the button's normal brush.
            return (Brush)element.GetValue(MouseOverBackgroundProperty);
        }

        /// <summary>
        /// Sets the mouse over foreground for a specified button
        /// </summary>
        /// <param name="element">button on which to set the property</param>
        /// <param name="value">brush value to be set as mouse over foreground</param>
        public static void SetMouseOverForeground(DependencyObject element, Brush value)
        {
            // Like the other brushes, this only stores the value; a button template has to bind to
            // it before it changes anything on screen.
            element.SetValue(MouseOverForegroundProperty, value);
        }

        /// <summary>
        /// Gets the mouse over foreground from a specified button
        /// </summary>
        /// <param name="element">button from which to get mouse over foreground</param>
        /// <returns>brush value of mouse over foreground</returns>
        public static Brush GetMouseOverForeground(DependencyObject element)
        {
            // Returns null when unset, because the default metadata is null.
            return (Brush)element.GetValue(MouseOverForegroundProperty);
        }

        /// <summary>
        /// Sets the pressed background for a specified button
        /// </summary>
        /// <param name="element">button on which to set the property</param>
        /// <param name="value">brush value to be set as pressed background</param>
        public static void SetPressedBackground(DependencyObject element, Brush value)
        {
            // Stored per element, so each button can carry its own pressed brush while sharing one
            // template.
            element.SetValue(PressedBackgroundProperty, value);
        }

        /// <summary>
        /// Gets the pressed background from a specified button
        /// </summary>
        /// <param name="element">button from which to get pressed background</param>
        /// <returns>brush value of pressed background</returns>
        public static Brush GetPressedBackground(DependencyObject element)
        {
            // Returns null when unset; the cast succeeds on null because Brush is a reference
            // type.
            return (Brush)element.GetValue(PressedBackgroundProperty);
        }

        /// <summary>
        /// Sets the pressed foreground for a specified button
        /// </summary>
        /// <param name="element">button on which to set the property</param>
        /// <param name="value">brush value to be set as pressed foreground</param>
        public static void SetPressedForeground(DependencyObject element, Brush value)
        {
            // The setter name must stay "SetPressedForeground" to match the registered name for
            // XAML to use it.
            element.SetValue(PressedForegroundProperty, value);
        }

        /// <summary>
        /// Gets the pressed foreground from a specified button
        /// </summary>
        /// <param name="element">button from which to get pressed foreground</param>
        /// <returns>brush value of pressed foreground</returns>
        public static Brush GetPressedForeground(DependencyObject element)
        {
            // Returns null when unset.
            return (Brush)element.GetValue(PressedForegroundProperty);
        }

        /// <summary>
        /// Sets the mouse over border brush for a specified button
        /// </summary>
        /// <param name="element">button on which to set the property</param>
        /// <param name="value">brush value to be set as mouse over border brush</param>
        public static void SetMouseOverBorderBrush(DependencyObject element, Brush value)
        {
            // Border brushes follow the same rules as the background and foreground ones: null by
            // default, and effective only where a template binds to them.
            element.SetValue(MouseOverBorderBrushProperty, value);
        }

        /// <summary>
        /// Gets the mouse over border brush from a specified button
        /// </summary>
        /// <param name="element">button from which to get mouse over border brush</param>
        /// <returns>brush value of mouse over border brush</returns>
        public static Brush GetMouseOverBorderBrush(DependencyObject element)
        {
            // Returns null when unset.
            return (Brush)element.GetValue(MouseOverBorderBrushProperty);
        }

        /// <summary>
        /// Sets the pressed border brush for a specified button
        /// </summary>
        /// <param name="element">button on which to set the property</param>
        /// <param name="value">brush value to be set as pressed border brush</param>
        public static void SetPressedBorderBrush(DependencyObject element, Brush value)
        {
            // The setter name must stay in step with the registered "PressedBorderBrush".
            element.SetValue(PressedBorderBrushProperty, value);
        }

        /// <summary>
        /// Gets the pressed border brush from a specified button
        /// </summary>
        /// <param name="element">button from which to get pressed border brush</param>
        /// <returns>brush value of pressed border brush</returns>
        public static Brush GetPressedBorderBrush(DependencyObject element)
        {
            // Returns null when unset.
            return (Brush)element.GetValue(PressedBorderBrushProperty);
        }

        /// <summary>
        /// Sets the corner radius for a specified button
        /// </summary>
        /// <param name="element">button on which to set the property</param>
        /// <param name="value">value to be set as corner radius</param>
        public static void SetCornerRadius(DependencyObject element, CornerRadius value)
        {
            // The default is CornerRadius(0), so buttons that never set this keep square corners.
            element.SetValue(CornerRadiusProperty, value);
        }

        /// <summary>
        /// Gets the corner radius from a specified button
        /// </summary>
        /// <param name="element">button from which to get corner radius</param>
        /// <returns>value of corner radius</returns>
        public static CornerRadius GetCornerRadius(DependencyObject element)
        {
            // The cast unboxes a struct; it never sees null, because the property always has at
            // least the 0 default.
            return (CornerRadius)element.GetValue(CornerRadiusProperty);
        }
    }
}
