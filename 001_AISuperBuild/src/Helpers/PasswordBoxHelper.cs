/*
 * Attached properties that let a PasswordBox's Password take part in data binding through a plain
 * string. Setting BindPassword to true subscribes PasswordChanged, which copies each edit into
 * BoundPassword and so to its binding source. A new BoundPassword value from the source is written
 * into the box. The echo is suppressed by an equality check and by detaching the handler during
 * the write.
 */
using System.Windows;
using System.Windows.Controls;

namespace AISuperBuild.Helpers;

/// <summary>
/// PasswordBox 两向绑定辅助类
/// </summary>
public static class PasswordBoxHelper
{
    public static readonly DependencyProperty BoundPasswordProperty =
        DependencyProperty.RegisterAttached(
            "BoundPassword",
            typeof(string),
            typeof(PasswordBoxHelper),
            new PropertyMetadata(string.Empty, OnBoundPasswordChanged));

    public static readonly DependencyProperty BindPasswordProperty =
        DependencyProperty.RegisterAttached(
            "BindPassword",
            typeof(bool),
            typeof(PasswordBoxHelper),
            new PropertyMetadata(false, OnBindPasswordChanged));

    public static string GetBoundPassword(DependencyObject d)
    {
        return (string)d.GetValue(BoundPasswordProperty);
    }

    public static void SetBoundPassword(DependencyObject d, string value)
    {
        d.SetValue(BoundPasswordProperty, value);
    }

    private static void OnBoundPasswordChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // The equality check stops a loop: PasswordChanged sets BoundPassword to the box's own
        // text, so this callback sees equal values and returns.
        if (d is PasswordBox passwordBox && passwordBox.Password != (string)e.NewValue)
        {
            passwordBox.PasswordChanged -= PasswordChanged;
            // A null source value clears the box. The handler is re-added afterward, so after the
            // first write from the source the box pushes edits back even if BindPassword was never
            // set.
            passwordBox.Password = (string)e.NewValue ?? string.Empty;
            passwordBox.PasswordChanged += PasswordChanged;
        }
    }

    public static bool GetBindPassword(DependencyObject d)
    {
        return (bool)d.GetValue(BindPasswordProperty);
    }

    public static void SetBindPassword(DependencyObject d, bool value)
    {
        d.SetValue(BindPasswordProperty, value);
    }

    /// <summary>
    /// Only real value changes reach here, so setting true twice does not add the handler twice.
    /// </summary>
    private static void OnBindPasswordChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is PasswordBox passwordBox)
        {
            if ((bool)e.NewValue)
            {
                passwordBox.PasswordChanged += PasswordChanged;
            }
            else
            {
                passwordBox.PasswordChanged -= PasswordChanged;
            }
        }
    }

    private static void PasswordChanged(object sender, RoutedEventArgs e)
    {
        var passwordBox = sender as PasswordBox;
        // The handler is subscribed only on PasswordBox instances, which is why the sender is cast
        // without a check.
        SetBoundPassword(passwordBox!, passwordBox!.Password);
    }
}
