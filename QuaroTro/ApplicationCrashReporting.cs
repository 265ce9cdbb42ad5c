/*
 * Installs crash capture in the running process and also implements the separate helper process
 * that reacts to a crash. TryStart launches a second copy of the same executable with the helper
 * argument, this process's id and a fresh channel id, then installs a native unhandled-exception
 * filter and a managed UnhandledException handler. Whichever reporter fires first claims
 * captureStarted, writes a CrashSignal to the shared CrashCaptureChannel, sets its Crash event and
 * waits on DumpFinished. RunHelper opens the same channel, sets HelperReady, waits for either the
 * Crash event or the parent's exit, and passes any trigger other than None or CleanExit to
 * CrashReportQueue for capture and upload.
 */
using Microsoft.Win32.SafeHandles;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;

namespace QuaroTro;

/// <summary>
/// ExceptionPointers is zero for the clean-exit and abnormal-exit signals, and ExitCode is filled
/// only for an abnormal exit detected by the helper.
/// </summary>
internal readonly record struct CrashSignal(
    CrashTrigger Trigger,
    uint ThreadId,
    nint ExceptionPointers,
    DateTime CrashedAtUtc,
    uint? ExitCode = null);

internal sealed class WindowsCrashCapture : IDisposable
{
    /// <summary>
    /// RunHelper requires exactly three arguments and reads the parent pid from the second and the
    /// channel id from the third, so TryStart adds the pid and id right after this value.
    /// </summary>
    internal const string HelperArgument = "--calritra-crash-reporter";

    readonly CrashCaptureChannel channel;
    /// <summary>
    /// The delegate is kept in a field because native code holds only its function pointer; Dispose
    /// also calls GC.KeepAlive on it so it cannot be collected while the filter is installed.
    /// </summary>
    readonly NativeMethods.ExceptionFilter nativeFilter;
    nint previousFilter;
    bool filterInstalled;
    /// <summary>
    /// Acts as a 0/1 flag: Interlocked.Exchange lets only the first of the native filter, the
    /// managed handler or a direct ReportManaged call publish a signal.
    /// </summary>
    int captureStarted;

    WindowsCrashCapture(CrashCaptureChannel channel)
    {
        this.channel = channel;
        nativeFilter = ReportNative;
    }

    /// <summary>
    /// Returns null, after disposing any partial session, if the path, helper start or setup fails;
    /// the filter is installed only after the helper has started. Disposing the helper Process
    /// object releases only the handle, not the process.
    /// </summary>
    internal static WindowsCrashCapture? TryStart()
    {
        WindowsCrashCapture? session = null;
        try
        {
            var executable = Environment.ProcessPath
                ?? throw new InvalidOperationException("No process executable path.");
            // This side creates the channel as owner; the helper opens the same id with owner
            // false.
            session = new WindowsCrashCapture(new CrashCaptureChannel(Guid.NewGuid(), owner: true));
            var startInfo = new ProcessStartInfo(executable)
            {
                UseShellExecute = false,
                CreateNoWindow = true
            };
            // dotnet.exe, unlike the published SingleFile host, needs the
            // application's DLL path. Resolve it without introducing a single-file
            // warning for the route that only exists on that non-published host.
            if (Path.GetFileName(executable).Equals("dotnet.exe", StringComparison.OrdinalIgnoreCase))
            {
                var applicationPath = GetDotnetEntryAssemblyPath();
                if (string.IsNullOrEmpty(applicationPath))
                    throw new InvalidOperationException("No application assembly path.");
                startInfo.ArgumentList.Add(applicationPath);
            }
            startInfo.ArgumentList.Add(HelperArgument);
            startInfo.ArgumentList.Add(Environment.ProcessId.ToString(CultureInfo.InvariantCulture));
            // The "N" format writes 32 hex digits with no hyphens, matching the TryParseExact call
            // in RunHelper.
            startInfo.ArgumentList.Add(session.channel.Id.ToString("N"));
            var helper = Process.Start(startInfo)
                ?? throw new InvalidOperationException("Could not start crash reporter.");
            using (helper)
            {
                // The earlier filter is kept so Dispose can put it back.
                session.previousFilter = NativeMethods.SetUnhandledExceptionFilter(
                    Marshal.GetFunctionPointerForDelegate(session.nativeFilter));
                session.filterInstalled = true;
                AppDomain.CurrentDomain.UnhandledException += session.OnUnhandledException;
                return session;
            }
        }
        catch (Exception)
        {
            session?.Dispose();
            return null;
        }
    }

    [UnconditionalSuppressMessage(
        "SingleFile",
        "IL3000",
        Justification = "This path is only needed when dotnet.exe hosts the application's DLL.")]
    private static string? GetDotnetEntryAssemblyPath() => Assembly.GetEntryAssembly()?.Location;

    void OnUnhandledException(object? sender, UnhandledExceptionEventArgs e)
    {
        if (e.IsTerminating && e.ExceptionObject is Exception exception)
            ReportManaged(CrashTrigger.AppDomain, exception);
    }

    /// <summary>
    /// A failure while writing the exception details is swallowed so the signal is still published
    /// and the helper still wakes.
    /// </summary>
    internal void ReportManaged(CrashTrigger kind, Exception exception)
    {
        if (Interlocked.Exchange(ref captureStarted, 1) != 0)
            return;
        var signal = new CrashSignal(kind, NativeMethods.GetCurrentThreadId(),
            Marshal.GetExceptionPointers(), DateTime.UtcNow);
        try
        {
            CrashReportQueue.WriteManagedException(channel.Id, exception);
        }
        catch (Exception)
        {
        }
        Publish(signal);
    }

    /// <summary>
    /// Returns 0 so the system keeps searching for handlers once the helper has written its dump or
    /// the wait has timed out.
    /// </summary>
    int ReportNative(nint exceptionPointers)
    {
        if (Interlocked.Exchange(ref captureStarted, 1) == 0)
        {
            Publish(new CrashSignal(
                CrashTrigger.Native,
                NativeMethods.GetCurrentThreadId(),
                exceptionPointers,
                DateTime.UtcNow));
        }
        return 0;
    }

    /// <summary>
    /// The signal is written before Crash is set, so the helper reads a complete signal once it
    /// wakes; every failure is swallowed because this runs inside a crashing process.
    /// </summary>
    void Publish(CrashSignal signal)
    {
        try
        {
            channel.Write(signal);
            channel.Crash.Set();
            // If the helper dies before writing a dump, don't leave the broken
            // process waiting forever.
            channel.DumpFinished.WaitOne(TimeSpan.FromSeconds(12));
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Writing CleanExit means that when the parent exits the helper reads that trigger and uploads
    /// nothing; the call is skipped once a crash report has started.
    /// </summary>
    internal void MarkCleanExit()
    {
        if (Volatile.Read(ref captureStarted) != 0)
            return;
        try
        {
            channel.Write(new CrashSignal(CrashTrigger.CleanExit, 0, 0, DateTime.UtcNow));
            channel.HelperReady.WaitOne(TimeSpan.FromSeconds(3));
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Returns 1 for malformed arguments or any failure and 0 otherwise; NumberStyles.None rejects
    /// signs, spaces and separators in the pid.
    /// </summary>
    internal static int RunHelper(string[] args)
    {
        // 参数格式严格校验，拒绝非数字或超范围的值，避免因整数解析异常
        // 导致崩溃上报进程自身崩溃（递归失败）。
        if (args.Length != 3
            || !int.TryParse(args[1], NumberStyles.None, CultureInfo.InvariantCulture, out var pid)
            || pid <= 0
            || !Guid.TryParseExact(args[2], "N", out var channelId))
            return 1;
        try
        {
            using var channel = new CrashCaptureChannel(channelId, owner: false);
            using var parent = Process.GetProcessById(pid);
            using var parentExit = new ParentExitWaitHandle(parent.SafeHandle);
            // Only a parent whose main module path matches this executable's path is watched.
            if (!string.Equals(parent.MainModule?.FileName, Environment.ProcessPath,
                StringComparison.OrdinalIgnoreCase))
                return 1;
            channel.HelperReady.Set();

            // Upload already-persisted reports independently of a new crash.
            var backlogUploader = Task.Run(() => CrashReportQueue.UploadPendingAsync(channelId));
            // Index 0 means Crash was set and index 1 means the parent process ended.
            var which = WaitHandle.WaitAny([channel.Crash, parentExit]);
            var signal = channel.Read();
            // A parent that exited without any signal counts as abnormal when bit 31 of its exit
            // code is set: 0xC0000005 passes that test, while exit code 1 leaves the trigger None.
            if (which == 1 && signal.Trigger == CrashTrigger.None)
            {
                var exitCode = (uint)parent.ExitCode;
                if ((exitCode & 0x80000000U) != 0)
                    signal = new CrashSignal(CrashTrigger.AbnormalExit, 0, 0, DateTime.UtcNow, exitCode);
            }
            switch (signal.Trigger)
            {
                case CrashTrigger.None:
                case CrashTrigger.CleanExit:
                    break;
                default:
                    CrashReportQueue.CaptureAndUploadAsync(channel, parent, signal)
                        .GetAwaiter().GetResult();
                    break;
            }
            // The helper waits for the backlog upload before returning so that upload is not cut
            // off.
            backlogUploader.GetAwaiter().GetResult();
            return 0;
        }
        catch (Exception)
        {
            return 1;
        }
    }

    /// <summary>
    /// Wraps the parent's process handle without owning it, so disposing this wrapper leaves the
    /// handle to the Process object; the handle becomes signaled when the parent exits.
    /// </summary>
    sealed class ParentExitWaitHandle : WaitHandle
    {
        internal ParentExitWaitHandle(SafeProcessHandle process)
        {
            SafeWaitHandle = new SafeWaitHandle(process.DangerousGetHandle(), ownsHandle: false);
        }
    }

    internal static class NativeMethods
    {
        [UnmanagedFunctionPointer(CallingConvention.Winapi)]
        internal delegate int ExceptionFilter(nint exceptionPointers);

        [DllImport("kernel32.dll", ExactSpelling = true)]
        internal static extern nint SetUnhandledExceptionFilter(nint filter);

        [DllImport("kernel32.dll", ExactSpelling = true)]
        internal static extern uint GetCurrentThreadId();
    }

    /// <summary>
    /// Unhooks the managed handler and restores the earlier native filter before disposing the
    /// channel.
    /// </summary>
    public void Dispose()
    {
        AppDomain.CurrentDomain.UnhandledException -= OnUnhandledException;
        if (filterInstalled)
            NativeMethods.SetUnhandledExceptionFilter(previousFilter);
        channel.Dispose();
        GC.KeepAlive(nativeFilter);
    }
}
