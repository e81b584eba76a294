/*
 * Shows the installer window: it displays the NPU and GPU driver versions, and stops with a
 * message if the hardware check fails; otherwise it wires up engine events and starts detection.
 * DetectBegin records whether the bundle is already fully registered, and DetectComplete uses that
 * to offer Install or Uninstall. A click plans that action, PlanComplete applies it, and
 * ApplyComplete, like any failed step, ends in Finish. The engine raises events on its own thread,
 * so UI updates go through Dispatcher.Invoke.
 */
using System;
using System.Windows;
using System.Windows.Interop;
using WixToolset.BootstrapperApplicationApi;

namespace CalsaNor.UI
{
    /// <summary>
    /// Installer window: hardware check with driver versions, then install or uninstall through the engine.
    /// </summary>
    public partial class MainWindow : Window
    {
        private readonly MyBootstrapper bootstrapper;
        /// <summary>
        /// Set by DetectBegin before DetectComplete reads it; it picks both the button label and
        /// the action that is planned.
        /// </summary>
        private bool installed;
        /// <summary>
        /// Captured on the UI thread at the click, so OnPlanComplete, which runs on the engine
        /// thread, only reads a stored value.
        /// </summary>
        private IntPtr hwnd;

        public MainWindow(MyBootstrapper bootstrapper)
        {
            InitializeComponent();
            this.bootstrapper = bootstrapper;
            NpuText.Text = "NPU driver: " + HardwareValidator.GetIntelNpuDriverVersion();
            GpuText.Text = "GPU driver: " + HardwareValidator.GetIntelGpuDriverVersion();

            if (!HardwareValidator.IsHardwareCompatible())
            {
                StatusText.Text = "This machine does not meet the requirements (Intel Core Ultra processor, supported NUC model, Windows 11). Nothing will be installed.";
                // No handlers are attached and Detect is never called, so the engine does nothing
                // further from this window.
                return;
            }

            // The engine raises its events on its own thread; the registration comes before detect completes.
            bootstrapper.DetectBegin += (s, e) => installed = e.RegistrationType == RegistrationType.Full;
            bootstrapper.DetectComplete += (s, e) => Dispatcher.Invoke(() => OnDetectComplete(e));
            bootstrapper.PlanComplete += OnPlanComplete;
            bootstrapper.Progress += (s, e) => Dispatcher.Invoke(() => InstallProgress.Value = e.OverallPercentage);
            bootstrapper.ApplyComplete += (s, e) => Dispatcher.Invoke(() => Finish(e.Status));

            StatusText.Text = "Checking installed components...";
            bootstrapper.BootstrapperEngine.Detect();
        }

        private void OnDetectComplete(DetectCompleteEventArgs e)
        {
            // A nonzero status skips the Install/Uninstall choice and goes straight to Finish as
            // the exit code.
            if (e.Status != 0)
            {
                Finish(e.Status);
                return;
            }
            StatusText.Text = installed ? "Installed." : "Ready to install.";
            ActionButton.Content = installed ? "Uninstall" : "Install";
            ActionButton.IsEnabled = true;
        }

        private void ActionButton_Click(object sender, RoutedEventArgs e)
        {
            ActionButton.IsEnabled = false;
            // Finish re-enables only Close, so each window runs at most one install or uninstall.
            CloseButton.IsEnabled = false;
            hwnd = new WindowInteropHelper(this).Handle;
            StatusText.Text = installed ? "Uninstalling..." : "Installing...";
            bootstrapper.BootstrapperEngine.Plan(installed ? LaunchAction.Uninstall : LaunchAction.Install);
        }

        private void OnPlanComplete(object sender, StatusEventArgs e)
        {
            if (e.Status == 0)
                bootstrapper.BootstrapperEngine.Apply(hwnd);
            else
                Dispatcher.Invoke(() => Finish(e.Status));
        }

        private void Finish(int status)
        {
            bootstrapper.ExitCode = status;
            // The status is shown as eight hex digits; for example, 5 gives "Failed (error
            // 0x00000005)."
            StatusText.Text = status == 0 ? "Completed." : $"Failed (error 0x{status:X8}).";
            CloseButton.IsEnabled = true;
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();
    }
}
