/*
 * Serves translated strings from the AISuperBuild.Localization.Strings resources through one
 * shared instance, and lets XAML bind to them with a markup extension. The extension binds to the
 * instance's string indexer, and changing CurrentCulture raises a change notification that makes
 * every such binding look its string up again in the new culture.
 */
using System;
using System.ComponentModel;
using System.Resources;
using System.Text;
using System.Windows.Markup;

namespace AISuperBuild.Localization
{
    // Localization manager for multi-language support
    public class LocalizationManager : INotifyPropertyChanged
    {
        private static readonly LocalizationManager _instance = new LocalizationManager();
        public static LocalizationManager Instance => _instance;

        private readonly ResourceManager _resourceManager;
        private System.Globalization.CultureInfo _currentCulture;

        public System.Globalization.CultureInfo CurrentCulture
        {
            get => _currentCulture;
            set
            {
                // Setting the same culture again does nothing; a new one also becomes the current
                // thread's UI culture before bindings are told to refresh.
                if (_currentCulture != value)
                {
                    _currentCulture = value;
                    System.Threading.Thread.CurrentThread.CurrentUICulture = value;
                    OnPropertyChanged(nameof(CurrentCulture));
                }
            }
        }

        public string this[string key]
        {
            get
            {
                // A missing key shows as the key in brackets, such as [Title], instead of null.
                return _resourceManager.GetString(key, CurrentCulture) ?? $"[{key}]";
            }
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        private LocalizationManager()
        {
            _resourceManager = new ResourceManager("AISuperBuild.Localization.Strings", typeof(LocalizationManager).Assembly);
            _currentCulture = System.Globalization.CultureInfo.CurrentUICulture;
            CurrentCulture = _currentCulture;
        }

        /// <summary>
        /// The name argument is not used; raising the event with a null name is what makes WPF
        /// refresh the indexer bindings.
        /// </summary>
        protected virtual void OnPropertyChanged(string propertyName)
        {
            // Notify all bindings using indexer [key] to update
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(null));
        }
    }

    // Markup extension for XAML localization
    [MarkupExtensionReturnType(typeof(string))]
    public class LocExtension : MarkupExtension
    {
        private readonly string _key;

        public LocExtension(string key)
        {
            _key = key;
        }

        public override object? ProvideValue(IServiceProvider serviceProvider)
        {
            var binding = new System.Windows.Data.Binding($"[{_key}]")
            {
                Source = LocalizationManager.Instance,
                Mode = System.Windows.Data.BindingMode.OneWay
            };

            // Returns the binding's result for the target, so the XAML property is bound to the
            // indexer rather than given a fixed string.
            return binding.ProvideValue(serviceProvider);
        }
    }
}
