/*
 * Starts the WPF application with crash capture around it. When the first argument is the
 * crash-reporter switch, the process runs only the crash helper and returns its result. Otherwise,
 * dispatcher and startup exceptions are reported, and MarkCleanExit runs only after Run returns
 * normally.
 */
using System;

namespace QuaroTro
{
    internal static class Program
    {
        [STAThread]
        public static int Main(string[] args)
        {
            if (args.Length > 0 && args[0] == "--calritra-crash-reporter")
            {
                return WindowsCrashCapture.RunHelper(args);
            }
            using WindowsCrashCapture? crashCapture = WindowsCrashCapture.TryStart();
            try
            {
                var app = new App();
                if (crashCapture != null)
                {
                    app.DispatcherUnhandledException += (_, e) =>
                        crashCapture.ReportManaged(CrashTrigger.Dispatcher, e.Exception);
                }
                app.InitializeComponent();
                int result = app.Run();
                crashCapture?.MarkCleanExit();
                return result;
            }
            catch (Exception exception)
            {
                crashCapture?.ReportManaged(CrashTrigger.Startup, exception);
                throw;
            }
        }
    }
}
