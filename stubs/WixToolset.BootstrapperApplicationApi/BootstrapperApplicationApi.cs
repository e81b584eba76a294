// Stand-in for the bootstrapper engine API, which is not served here: the real engine is the host
// program that runs a bundle and loads its UI. Written from the callers in 003_CalsaNorUI, with only
// the members they use. Run hands the application an engine stand-in that logs to a file under the
// temp folder and, for detect/plan/apply, keeps a registration marker file there and raises the
// completion events.
using System;
using System.IO;

namespace WixToolset.BootstrapperApplicationApi
{
    public enum LogLevel { Standard }

    public enum LaunchAction { Install, Uninstall }

    /// <summary>The bundle's registration: none, an unfinished install, or a full install.</summary>
    public enum RegistrationType { None, InProgress, Full }

    public interface IEngine
    {
        void Log(LogLevel level, string message);
        void Detect();
        void Plan(LaunchAction action);
        void Apply(IntPtr hwndParent);
        void Quit(int exitCode);
    }

    /// <summary>Status is an HRESULT: 0 on success.</summary>
    public class StatusEventArgs : EventArgs
    {
        public int Status { get; init; }
    }

    public class DetectBeginEventArgs : EventArgs
    {
        public RegistrationType RegistrationType { get; init; }
    }

    public class DetectCompleteEventArgs : StatusEventArgs
    {
    }

    public class ProgressEventArgs : EventArgs
    {
        public int OverallPercentage { get; init; }
    }

    public abstract class BootstrapperApplication
    {
        protected internal IEngine engine;

        public event EventHandler<DetectBeginEventArgs> DetectBegin;
        public event EventHandler<DetectCompleteEventArgs> DetectComplete;
        public event EventHandler<StatusEventArgs> PlanComplete;
        public event EventHandler<ProgressEventArgs> Progress;
        public event EventHandler<StatusEventArgs> ApplyComplete;

        protected internal abstract void Run();

        internal void OnDetectBegin(RegistrationType registrationType) => DetectBegin?.Invoke(this, new DetectBeginEventArgs { RegistrationType = registrationType });
        internal void OnDetectComplete(int status) => DetectComplete?.Invoke(this, new DetectCompleteEventArgs { Status = status });
        internal void OnPlanComplete(int status) => PlanComplete?.Invoke(this, new StatusEventArgs { Status = status });
        internal void OnProgress(int percent) => Progress?.Invoke(this, new ProgressEventArgs { OverallPercentage = percent });
        internal void OnApplyComplete(int status) => ApplyComplete?.Invoke(this, new StatusEventArgs { Status = status });
    }

    public static class ManagedBootstrapperApplication
    {
        public static void Run(BootstrapperApplication application)
        {
            var engine = new StandInEngine(application, Path.Combine(Path.GetTempPath(), "bundle-standin"));
            application.engine = engine;
            application.Run();
            Environment.ExitCode = engine.ExitCode;
        }
    }

    internal class StandInEngine : IEngine
    {
        private readonly BootstrapperApplication application;
        private readonly string logFile, marker;
        private LaunchAction? planned;
        public int ExitCode;

        public StandInEngine(BootstrapperApplication application, string folder)
        {
            this.application = application;
            Directory.CreateDirectory(folder);
            logFile = Path.Combine(folder, "engine.log");
            marker = Path.Combine(folder, "registered");
        }

        public void Log(LogLevel level, string message) =>
            File.AppendAllText(logFile, $"{DateTime.Now:O} [{level}] {message}{Environment.NewLine}");

        /// <summary>
        /// This stub raises DetectBegin and DetectComplete before Detect returns, with status
        /// always 0 and registration read only from the marker file. The WiX engine instead queues
        /// detection and raises these events later on its own thread.
        /// </summary>
        public void Detect()
        {
            var registration = File.Exists(marker) ? RegistrationType.Full : RegistrationType.None;
            Log(LogLevel.Standard, $"Detect: registration={registration}");
            application.OnDetectBegin(registration);
            application.OnDetectComplete(0);
        }

        public void Plan(LaunchAction action)
        {
            planned = action;
            Log(LogLevel.Standard, $"Plan: {action}");
            application.OnPlanComplete(0);
        }

        /// <summary>
        /// hwndParent is ignored here, while WiX uses it as the parent window for the engine's own
        /// UI.
        /// </summary>
        public void Apply(IntPtr hwndParent)
        {
            int status = 0;
            try
            {
                if (planned == null)
                    throw new InvalidOperationException("Apply without a plan.");
                application.OnProgress(0);
                if (planned == LaunchAction.Install)
                    File.WriteAllText(marker, DateTime.Now.ToString("O"));
                else
                    File.Delete(marker);
                application.OnProgress(100);
            }
            catch (Exception ex)
            {
                status = ex.HResult;
            }
            Log(LogLevel.Standard, $"Apply {planned}: status 0x{status:X8}");
            planned = null;
            application.OnApplyComplete(status);
        }

        /// <summary>
        /// This stub only stores the code, which Run then sets as the process exit code. In WiX,
        /// Quit also tells the engine to shut down.
        /// </summary>
        public void Quit(int exitCode)
        {
            ExitCode = exitCode;
            Log(LogLevel.Standard, $"Quit: {exitCode}");
        }
    }
}
