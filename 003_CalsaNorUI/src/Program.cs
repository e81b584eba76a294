/*
 * Hosts a WiX managed bootstrapper: Main hands a MyBootstrapper to the engine, whose Run override
 * shows a WPF window on its own STA thread, waits for it to close, then passes ExitCode to the
 * engine's Quit.
 */
using System;
using WixToolset.BootstrapperApplicationApi;
using System.Windows;
using System.Windows.Controls;
using System.Threading;

namespace CalsaNor.UI
{
    public class Program
    {
        [STAThread]
        public static void Main(string[] args)
        {
            try
            {
                ManagedBootstrapperApplication.Run(new MyBootstrapper());
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show($"CRASH: {ex.Message}\n{ex.StackTrace}");
            }
        }
    }

    public class MyBootstrapper : BootstrapperApplication
    {
        public IEngine BootstrapperEngine => engine;
        /// <summary>
        /// Read only after the UI thread joins, so a value set while the window runs becomes the
        /// exit code; stays 0 if never set.
        /// </summary>
        public int ExitCode { get; set; } = 0;

        protected override void Run()
        {
            engine.Log(LogLevel.Standard, "MyWpfUI: Engine Connected on MTA Thread.");

            // Create a thread and explicitly set it to STA
            Thread uiThread = new Thread(() =>
            {
                try
                {
                    var app = new Application();
                    app.Run(new MainWindow(this));
                }
                catch (Exception ex)
                {
                    System.Windows.MessageBox.Show($"UI Error: {ex.Message}");
                }
            });

            // WPF needs an STA thread, and the apartment state must be set before Start.
            uiThread.SetApartmentState(ApartmentState.STA);
            uiThread.Start();
            // Blocks until app.Run returns, so Quit is never called while the window is still
            // open.
            uiThread.Join();

            engine.Log(LogLevel.Standard, $"MyWpfUI: Exiting with code: {ExitCode}");
            engine.Quit(ExitCode);
        }
    }
}
