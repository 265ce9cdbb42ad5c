/*
 * Entry point that runs either as the crash-capture helper, when the first argument matches
 * WindowsCrashCapture.HelperArgument, or as the WPF application wrapped by crash capture.
 */
using System.Windows;
using System.Windows.Threading;

namespace QuaroTro
{
    internal static class Program
    {
        [STAThread]
        public static int Main(string[] args)
        {
            if (args.Length > 0 && args[0].Equals(
                WindowsCrashCapture.HelperArgument,
                StringComparison.Ordinal))
            {
                // The helper returns its own exit code without creating any WPF application.
                return WindowsCrashCapture.RunHelper(args);
            }

            using WindowsCrashCapture? crashCapture = WindowsCrashCapture.TryStart();
            try
            {
                App app = new();
                if (crashCapture is not null)
                {
                    app.DispatcherUnhandledException += (_, e) =>
                        crashCapture.ReportManaged(
                            CrashTrigger.Dispatcher,
                            e.Exception);
                }
                app.InitializeComponent();
                int exitCode = app.Run();
                // Reached only when Run returns normally, so an exit by exception is never marked
                // clean.
                crashCapture?.MarkCleanExit();
                return exitCode;
            }
            catch (Exception exception)
            {
                crashCapture?.ReportManaged(CrashTrigger.Startup, exception);
                // Rethrown after reporting, so startup failures still end the process.
                throw;
            }
        }
    }
}
