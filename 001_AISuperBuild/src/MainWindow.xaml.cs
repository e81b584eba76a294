using AISuperBuild.Helpers;
using AISuperBuild.Services.Configuration;
using AISuperBuild.ViewModels;
using AISuperBuild.Views;
using Microsoft.Win32;
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Controls;

namespace AISuperBuild
{
    public partial class MainWindow : Window
    {
        private MainViewModel _viewModel;
        public MainWindow(MainViewModel viewModel)
        {
            // The DataContext is set before InitializeComponent, so bindings created while the
            // XAML loads can already resolve against the view model.
            _viewModel = viewModel;
            this.DataContext = viewModel;

            InitializeComponent();
            this.SourceInitialized += MainWindow_SourceInitialized;
            SystemEvents.DisplaySettingsChanged += OnDisplaySettingsChanged;
            this.Closing += MainWindow_Closing;
            // The view model closes the window through Close, so the Closing handler still runs
            // and saves the maximized state.
            viewModel.RequestClose += Close;

            // Subscribe to navigation changes to handle PropertyChanged events
            if (_viewModel.NavigationVM != null)
            {
                _viewModel.NavigationVM.PropertyChanged += NavigationVM_PropertyChanged;
                // Subscribe to current view model if it's already set
                SubscribeToCurrentViewModel(_viewModel.NavigationVM.CurrentViewModel);
            }
        }

        private void NavigationVM_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // nameof of a member access gives only the last name, so this compares against
            // "CurrentViewModel".
            if (e.PropertyName == nameof(MainViewModel.NavigationVM.CurrentViewModel))
            {
                // Subscribe to the new current view model
                SubscribeToCurrentViewModel(_viewModel.NavigationVM.CurrentViewModel);
            }
        }

        /// <summary>
        /// View models that are null or don't implement INotifyPropertyChanged are ignored.
        /// Removing before adding keeps a revisited view model at exactly one handler.
        /// </summary>
        private void SubscribeToCurrentViewModel(object currentVM)
        {
            if (currentVM is INotifyPropertyChanged notifyVM)
            {
                // Unsubscribe first to avoid duplicate subscriptions
                notifyVM.PropertyChanged -= CurrentViewModel_PropertyChanged;
                notifyVM.PropertyChanged += CurrentViewModel_PropertyChanged;
            }
        }

        private void CurrentViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(ChatViewModel.IsImagePanelOpen))
            {
                // Update layout on UI thread when image panel visibility changes
                Dispatcher.Invoke(() => UpdateResponsiveLayout());
            }
        }

        #region P/Invoke for Window Size and Position

        // P/Invoke for GetMonitorInfo, MonitorFromWindow, etc.
        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        static extern bool GetMonitorInfo(IntPtr hMonitor, MONITORINFO lpmi);

        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        // flags: 0x00000002 (MONITOR_DEFAULTTONEAREST)
        static extern IntPtr MonitorFromWindow(IntPtr handle, int flags);

        [StructLayout(LayoutKind.Sequential)]
        public struct RECT { public int Left, Top, Right, Bottom; }

        /// <summary>
        /// This is a class rather than a struct, so it is passed to GetMonitorInfo by reference and
        /// the call fills this instance.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        public class MONITORINFO
        {
            /// <summary>
            /// Win32 requires cbSize to hold the structure's size before GetMonitorInfo is called.
            /// </summary>
            public int cbSize = Marshal.SizeOf(typeof(MONITORINFO));
            public RECT rcMonitor = new RECT();
            public RECT rcWork = new RECT();
            public int dwFlags = 0;
        }

        /// <summary>
        /// PtrToStructure copies fields by position, so the field order must match the Win32
        /// MINMAXINFO layout.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct MINMAXINFO
        {
            public POINT ptReserved;
            public POINT ptMaxSize;
            public POINT ptMaxPosition;
            public POINT ptMinTrackSize;
            public POINT ptMaxTrackSize;
        }
        [StructLayout(LayoutKind.Sequential)]
        public struct POINT { public int x, y; }

        /// <summary>
        /// SourceInitialized is the earliest point where the HWND exists. The hook must be in place
        /// before the first maximize asks for WM_GETMINMAXINFO.
        /// </summary>
        private void MainWindow_SourceInitialized(object sender, EventArgs e)
        {
            // Hook to WndProc
            var source = HwndSource.FromHwnd(new WindowInteropHelper(this).Handle);
            source.AddHook(WindowProc);
        }

        private IntPtr WindowProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            const int WM_GETMINMAXINFO = 0x0024;
            // Setting handled and returning zero tells Windows the message was processed, so WPF's
            // default min/max handling is skipped.
            if (msg == WM_GETMINMAXINFO)
            {
                WmGetMinMaxInfo(hwnd, lParam);
                handled = true;
            }
            return IntPtr.Zero;
        }

        private void WmGetMinMaxInfo(IntPtr hwnd, IntPtr lParam)
        {
            // Retrieve the MINMAXINFO structure
            var mmi = (MINMAXINFO)Marshal.PtrToStructure(lParam, typeof(MINMAXINFO));

            // Now we modify ptMaxSize & ptMaxPosition to confine to the current monitor's working area
            const int MONITOR_DEFAULTTONEAREST = 0x00000002;
            IntPtr monitor = MonitorFromWindow(hwnd, MONITOR_DEFAULTTONEAREST);
            // If no monitor is found, the structure is written back unchanged.
            if (monitor != IntPtr.Zero)
            {
                var monitorInfo = new MONITORINFO();
                GetMonitorInfo(monitor, monitorInfo);

                RECT rcWork = monitorInfo.rcWork;
                RECT rcMonitor = monitorInfo.rcMonitor;

                // Position on that monitor
                mmi.ptMaxPosition.x = Math.Abs(rcWork.Left - rcMonitor.Left);
                mmi.ptMaxPosition.y = Math.Abs(rcWork.Top - rcMonitor.Top);
                mmi.ptMaxSize.x = Math.Abs(rcWork.Right - rcWork.Left);
                mmi.ptMaxSize.y = Math.Abs(rcWork.Bottom - rcWork.Top);

                // scale 800*600 by DPI
                var dpiScale = System.Windows.Media.VisualTreeHelper.GetDpi(this);

                // Windows expects physical pixels here, so the 800×600 DIP floor used in
                // ResizeAndCenterWindow is scaled. At 150% the minimum height is 900. The cast
                // truncates.
                mmi.ptMinTrackSize.x = (int)(800 * dpiScale.DpiScaleX); // e.g. at 125% DPI the minimum width is 1000
                mmi.ptMinTrackSize.y = (int)(600 * dpiScale.DpiScaleY);
            }

            // Write back the updated structure
            Marshal.StructureToPtr(mmi, lParam, true);
        }

        #endregion

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Size and position are set before maximizing, so restoring later returns to this
            // computed, centered size.
            ResizeAndCenterWindow();
            var preferences = _viewModel.UIPreferences;
            if (preferences != null)
            {
                if (preferences.IsMaximized)
                {
                    this.WindowState = WindowState.Maximized;
                }
            }
            
            // Add SizeChanged handler for responsive behavior
            this.SizeChanged += MainWindow_SizeChanged;
            
            // Watch for sidebar expansion changes
            var sidebarDescriptor = System.ComponentModel.DependencyPropertyDescriptor.FromProperty(
                AISuperBuild.Views.SidebarView.IsExpandedProperty, typeof(AISuperBuild.Views.SidebarView));
            sidebarDescriptor.AddValueChanged(Sidebar, Sidebar_IsExpandedChanged);
            
            // Apply initial layout after window is fully rendered
            Dispatcher.BeginInvoke(new Action(() => UpdateResponsiveLayout()), System.Windows.Threading.DispatcherPriority.Loaded);

        }
        
        private void Sidebar_IsExpandedChanged(object sender, EventArgs e)
        {
            UpdateResponsiveLayout();
        }
        
        private void MainWindow_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Recalculate layout when window is resized (maximized/restored)
            UpdateResponsiveLayout();
        }

        #region Responsive Layout

        // Guard against recursive layout updates causing infinite loop
        private bool _isUpdatingLayout = false;
        
        // Track whether we were in wide mode before to detect width transitions
        private bool _wasWide = true;

        /// <summary>
        /// Content widths: 934 with the wide sidebar expanded, 1214 otherwise. Below 1270 wide, the
        /// sidebar column shrinks to its collapsed width.
        /// </summary>
        private void UpdateResponsiveLayout()
        {
            // Prevent recursive/infinite loop from IsExpanded setter triggering SizeChanged
            if (_isUpdatingLayout) return;
            _isUpdatingLayout = true;
            
            try
            {
                double windowWidth = this.ActualWidth;
                bool sidebarExpanded = Sidebar.IsExpanded;
                
                bool isWide = windowWidth >= 1270; // 934 content + 260 sidebar + buffer
                
                // Check if we just transitioned from wide to narrow - auto collapse sidebar once
                if (!isWide && _wasWide && sidebarExpanded)
                {
                    // The setter reaches this method synchronously and returns at the guard, so
                    // the local flag is updated by hand.
                    Sidebar.IsExpanded = false; // Triggers this method recursively, but we'll skip due to guard
                    sidebarExpanded = false;
                }
                
                if (isWide)
                {
                    // === WIDE MODE: Sidebar in main grid ===
                    
                    // Allow sidebar to be expanded or collapsed by user choice
                    SidebarColumn.Width = GridLength.Auto;
                    Sidebar.SetValue(Grid.ColumnSpanProperty, 1);

                    // Force the visual state of Sidebar to be in the main grid (not the overlay)
                    if (sidebarExpanded)
                    {
                        ResponsiveHelper.SetContentWidth(this, 934);
                        ResponsiveHelper.SetInputMaxWidth(this, 934);
                    }
                    else
                    {
                        // Sidebar collapsed, use full space
                        ResponsiveHelper.SetContentWidth(this, 1214);
                        ResponsiveHelper.SetInputMaxWidth(this, 1214);
                    }
                }
                else
                {
                    // === NARROW MODE ===
                    // Collapse sidebar and open overlay
                    var sidebarCollapsedWidth2 = (Application.Current.TryFindResource("Layout.Sidebar.Width.Double") as double?) ?? 56.0;
                    SidebarColumn.Width = new GridLength(sidebarCollapsedWidth2);
                    // Spanning two columns lets an expanded sidebar extend over the content column
                    // while its own column stays at the collapsed width.
                    Sidebar.SetValue(Grid.ColumnSpanProperty, 2);
                    
                    // Check if chat panel is in image mode
                    bool isImageMode = false;
                    if (_viewModel.NavigationVM?.CurrentViewModel is ChatViewModel chatForImageCheck)
                    {
                        isImageMode = chatForImageCheck.IsImagePanelOpen;
                    }
                    
                    if (isImageMode)
                    {
                        // Image mode: chat content keeps its full width so it scrolls behind the expanded panel
                        ResponsiveHelper.SetContentWidth(this, 1214);
                        ResponsiveHelper.SetInputMaxWidth(this, 1214); // Keep input at same position
                    }
                    else
                    {
                        // Normal narrow mode
                        ResponsiveHelper.SetContentWidth(this, double.NaN);
                        ResponsiveHelper.SetInputMaxWidth(this, 1214);
                    }
                }
                
                // Update state tracking for next call
                _wasWide = isWide;
            }
            finally
            {
                // Resetting in finally keeps one exception from blocking every later layout
                // update.
                _isUpdatingLayout = false;
            }
        }


        #endregion

        /// <summary>
        /// Fits a 16:9 window into 95% of the work area, capped at 1600×1200 and floored at
        /// 800×600. Example: a 1920×1040 work area gives 1824×988, then 1756×988, capped to
        /// 1600×900, with Left 160 and Top 70.
        /// </summary>
        private void ResizeAndCenterWindow()
        {
            Rect screen = ScreenHelper.GetScreenWorkArea(this);
            if (screen.IsEmpty) {
                this.WindowStartupLocation = WindowStartupLocation.CenterScreen;
                return;
            }

            double targetWidth = screen.Width * 0.95;
            double targetHeight = screen.Height * 0.95;

            const double designWidth = 1920;
            const double designHeight = 1080;
            double designAspect = designWidth / designHeight;
            double designInverseAspect = designHeight / designWidth;

            // Fit Aspect Ratio Safely within 95% bounds
            double newWidth, newHeight;
            if ((targetWidth / targetHeight) > designAspect)
            {
                newHeight = targetHeight;
                newWidth = newHeight * designAspect;
            }
            else
            {
                newWidth = targetWidth;
                newHeight = newWidth * designInverseAspect;
            }

            // Cap at maximum bounds
            double maxW = 1600, maxH = 1200;
            if (newWidth > maxW || newHeight > maxH)
            {
                // 1600/1200 is narrower than 16:9, so the width cap is the one that binds.
                if ((maxW / maxH) > designAspect)
                {
                    newHeight = maxH;
                    newWidth = newHeight * designAspect;
                }
                else
                {
                    newWidth = maxW;
                    newHeight = newWidth * designInverseAspect;
                }
            }

            // Mathematical floor layout safety limiter
            newWidth = Math.Max(newWidth, 800);
            newHeight = Math.Max(newHeight, 600);

            // Assign exactly computed bounds. Ensure we do not trigger WindowStartupLocation conflicts
            this.Width = newWidth;
            this.Height = newHeight;
            
            // Manual center
            this.Left = screen.Left + (screen.Width - this.Width) / 2;
            this.Top = screen.Top + (screen.Height - this.Height) / 2;
        }

        /// <summary>
        /// Each display change re-fits and re-centers the window, replacing any size the user
        /// chose.
        /// </summary>
        private void OnDisplaySettingsChanged(object sender, EventArgs e)
        {
            // Ensure UI update happens on the UI Thread
            Dispatcher.Invoke(() =>
            {
                ResizeAndCenterWindow();
            });
        }

        private void TitleBar_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Handle left mouse button down to allow dragging if in the title area
            if (e.ChangedButton != MouseButton.Left) return;
            
            // DragMove throws unless the left button is down, hence the check above. Only the top
            // 40 units of the window start a drag.
            if (e.GetPosition(this).Y < 40) // Ensure they're above the chat area
            {
                this.DragMove();
            }
        }

        private void MinimizeButton_Click(object sender, RoutedEventArgs e)
        {

            this.WindowState = WindowState.Minimized;
        }

        private void MaximizeButton_Click(object sender, RoutedEventArgs e)
        {

            this.WindowState = this.WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
        }

        private void Window_StateChanged(object sender, EventArgs e)
        {
            // Update maximize/restore button content based on window state
            if (this.WindowState == WindowState.Maximized)
            {
                MaximizeRestoreButton.Content = "🗗"; // Restore icon
            }
            else
            {
                MaximizeRestoreButton.Content = "🗖"; // Maximize icon
            }
        }

        private void MainWindow_Closing(object sender, CancelEventArgs e)
        {
            // SystemEvents is static and would otherwise keep this window reachable and call into
            // it after closing.
            SystemEvents.DisplaySettingsChanged -= OnDisplaySettingsChanged;
            // Create the UIPreferences object
            var preferences = new UIPreferences
            {
                IsMaximized = (this.WindowState == WindowState.Maximized)
            };
            _viewModel.SaveUIPreferences(preferences);
        }
    }
}
