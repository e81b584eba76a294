/*
 * A text box user control that exposes bindable text, a length limit, a placeholder and state
 * flags as dependency properties, together with a "count/limit" string. CharCountDisplay is
 * computed from Text and MaxLength and is not itself a dependency property. The change callbacks
 * of those two properties therefore raise PropertyChanged for it, which keeps bindings to the
 * count current.
 */
using System.Windows;
using System.Windows.Controls;
using System.ComponentModel;

namespace AISuperBuild.Views.UserControls
{
    public partial class CharCountTextBox : UserControl, INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler? PropertyChanged;

        public CharCountTextBox()
        {
            InitializeComponent();
        }

        #region Dependency Properties

        /// <summary>
        /// Like IsReadOnly and Placeholder, this is registered without a change callback, so
        /// setting it only stores the value.
        /// </summary>
        public static readonly DependencyProperty IsInvalidProperty =
            DependencyProperty.Register("IsInvalid", typeof(bool), typeof(CharCountTextBox), new PropertyMetadata(false));

        public bool IsInvalid
        {
            get => (bool)GetValue(IsInvalidProperty);
            set => SetValue(IsInvalidProperty, value);
        }

        public static readonly DependencyProperty IsReadOnlyProperty =
            DependencyProperty.Register("IsReadOnly", typeof(bool), typeof(CharCountTextBox), new PropertyMetadata(false));

        public bool IsReadOnly
        {
            get => (bool)GetValue(IsReadOnlyProperty);
            set => SetValue(IsReadOnlyProperty, value);
        }

        /// <summary>
        /// Binds two-way by default, so a binding on Text writes edits back to its source without
        /// Mode being set.
        /// </summary>
        public static readonly DependencyProperty TextProperty =
            DependencyProperty.Register("Text", typeof(string), typeof(CharCountTextBox), new FrameworkPropertyMetadata(string.Empty, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnTextChanged));

        public string Text
        {
            get => (string)GetValue(TextProperty);
            set => SetValue(TextProperty, value);
        }

        /// <summary>
        /// Defaults to 50. Within this class, its value is used only to build CharCountDisplay.
        /// </summary>
        public static readonly DependencyProperty MaxLengthProperty =
            DependencyProperty.Register("MaxLength", typeof(int), typeof(CharCountTextBox), new PropertyMetadata(50, OnMaxLengthChanged));

        public int MaxLength
        {
            get => (int)GetValue(MaxLengthProperty);
            set => SetValue(MaxLengthProperty, value);
        }

        public static readonly DependencyProperty PlaceholderProperty =
            DependencyProperty.Register("Placeholder", typeof(string), typeof(CharCountTextBox), new PropertyMetadata(""));

        public string Placeholder
        {
            get => (string)GetValue(PlaceholderProperty);
            set => SetValue(PlaceholderProperty, value);
        }

        #endregion

        private static void OnTextChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((CharCountTextBox)d).OnPropertyChanged("CharCountDisplay");
        }

        private static void OnMaxLengthChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((CharCountTextBox)d).OnPropertyChanged("CharCountDisplay");
        }

        public string CharCountDisplay
        {
            // For example, Text "hello" with MaxLength 50 gives "5/50", and a null Text counts as
            // 0, giving "0/50".
            get => $"{Text?.Length ?? 0}/{MaxLength}";
        }

        protected void OnPropertyChanged(string name)
        {
            // Nothing is raised when no listener is attached.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
