/*
 * Shows a dialog for a view model type. It finds a view class by naming convention, gets the view
 * model from the container, hosts the view in a DialogWindow and runs it modally, then returns the
 * result the view model sent through CloseRequested. Calls from other threads are passed to the UI
 * dispatcher first. On the UI thread the returned task is already complete, because ShowDialog
 * blocks until the window closes.
 */
using AISuperBuild.ViewModels.Dialogs;
using AISuperBuild.Views.Dialogs;
using Microsoft.Extensions.DependencyInjection;
using System.Windows;

namespace AISuperBuild.Services.Dialog
{
    public class DialogService : IDialogService
    {
        private static readonly string[] ViewNamespaces = { "AISuperBuild.Views.Dialogs.", "AISuperBuild.Views.Configuration." };
        private static readonly string[] ViewSuffixes = { "", "View", "Dialog" };
        private readonly IServiceProvider _services;

        public DialogService(IServiceProvider services)
        {
            _services = services;
        }

        /// <summary>
        /// The view's full name for a view model: its name without "ViewModel", as is or with
        /// "View" or "Dialog", in Views.Dialogs then Views.Configuration; null when none exists.
        /// </summary>
        public static string? FindViewName(string viewModelName, Func<string, bool> exists)
        {
            // Example: AISuperBuild.ViewModels.Dialogs.OneTimeSetupDialogViewModel gives
            // OneTimeSetupDialog. The names tried are
            // AISuperBuild.Views.Dialogs.OneTimeSetupDialog, then OneTimeSetupDialogView, then
            // OneTimeSetupDialogDialog, and only then the Configuration namespace; the first type
            // that exists wins.
            var name = viewModelName[(viewModelName.LastIndexOf('.') + 1)..];
            if (name.EndsWith("ViewModel")) name = name[..^"ViewModel".Length];
            return ViewNamespaces.SelectMany(ns => ViewSuffixes.Select(s => ns + name + s)).FirstOrDefault(exists);
        }

        public Task<TResult> ShowDialogAsync<TViewModel, TResult>(Action<TViewModel>? configure = null)
            where TViewModel : DialogViewModelBase<TResult>
        {
            var dispatcher = Application.Current.Dispatcher;
            if (!dispatcher.CheckAccess())
                return dispatcher.InvokeAsync(() => ShowDialogAsync<TViewModel, TResult>(configure)).Task.Unwrap();

            var assembly = typeof(DialogService).Assembly;
            var viewName = FindViewName(typeof(TViewModel).FullName!, n => assembly.GetType(n) != null)
                ?? throw new InvalidOperationException($"No view for {typeof(TViewModel).Name}");
            var vm = ActivatorUtilities.GetServiceOrCreateInstance<TViewModel>(_services);
            var window = new DialogWindow();
            TResult result = default!;
            // If the view model asks to close during configure, closed lets the code skip
            // ShowDialog; if the window is closed without CloseRequested, result stays default.
            bool closed = false;
            void OnCloseRequested(TResult r)
            {
                result = r;
                closed = true;
                window.Dispatcher.Invoke(() => { if (window.IsVisible) window.Close(); });
            }
            vm.CloseRequested += OnCloseRequested;
            try
            {
                configure?.Invoke(vm);
                window.DataContext = vm;
                window.DialogContent.Content = Activator.CreateInstance(assembly.GetType(viewName)!);
                var owner = Application.Current.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive) ?? Application.Current.MainWindow;
                if (owner != null && owner.IsLoaded)
                    window.Owner = owner;
                else
                    window.WindowStartupLocation = WindowStartupLocation.CenterScreen;
                if (!closed) window.ShowDialog();
            }
            finally
            {
                vm.CloseRequested -= OnCloseRequested;
                (vm as IDisposable)?.Dispose();
            }
            return Task.FromResult(result);
        }
    }
}
