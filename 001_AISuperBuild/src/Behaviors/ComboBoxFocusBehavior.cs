/*
 * Attached boolean property that, when set to true on a ComboBox, subscribes a GotKeyboardFocus
 * handler, and when set back to false unsubscribes it. Each time the ComboBox then receives
 * keyboard focus, the handler moves focus on to the element in its template named "ToggleButton".
 * On an element that is not a ComboBox the value is stored but no handler is attached.
 */
using System.Windows;
using System.Windows.Controls;

namespace AISuperBuild.Behaviors
{
    /// <summary>
    /// ComboBox 焦点行为
    /// </summary>
    public static class ComboBoxFocusBehavior
    {
        /// <summary>
        /// The default is false and the change callback runs only when the value actually changes,
        /// so the handler is attached on the first switch to true and a repeated true adds no
        /// second subscription.
        /// </summary>
        public static readonly DependencyProperty FixFirstClickProperty =
            DependencyProperty.RegisterAttached(
                "FixFirstClick",
                typeof(bool),
                typeof(ComboBoxFocusBehavior),
                new PropertyMetadata(false, OnFixFirstClickChanged));

        public static bool GetFixFirstClick(DependencyObject obj)
        {
            return (bool)obj.GetValue(FixFirstClickProperty);
        }

        public static void SetFixFirstClick(DependencyObject obj, bool value)
        {
            obj.SetValue(FixFirstClickProperty, value);
        }

        private static void OnFixFirstClickChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is ComboBox comboBox)
            {
                if ((bool)e.NewValue)
                {
                    comboBox.GotKeyboardFocus += ComboBox_GotKeyboardFocus;
                }
                else
                {
                    comboBox.GotKeyboardFocus -= ComboBox_GotKeyboardFocus;
                }
            }
        }

        private static void ComboBox_GotKeyboardFocus(object sender, System.Windows.Input.KeyboardFocusChangedEventArgs e)
        {
            if (sender is ComboBox comboBox)
            {
                // 查找 ComboBox 的 ToggleButton 并设置焦点
                var toggleButton = comboBox.Template.FindName("ToggleButton", comboBox) as System.Windows.Controls.Primitives.ToggleButton;
                // If the applied template has no element with that name, or it is not a
                // ToggleButton, the "as" cast yields null and focus stays where it is.
                toggleButton?.Focus();
            }
        }
    }
}
