using Microsoft.Win32.SafeHandles;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Threading;

namespace QuaroTro;

/// <summary>
/// Links the application to its crash helper: a small shared-memory block holding one CrashSignal
/// and three named events, all named from the channel id. The owner (the application) creates
/// them; the helper opens them and throws when any of them is missing.
/// </summary>
internal sealed class CrashCaptureChannel : IDisposable
{
    // Layout of the shared block. State is stored last, so a reader that sees Written sees the
    // whole signal.
    const int StateOffset = 0;
    const int TriggerOffset = 4;
    const int ThreadIdOffset = 8;
    const int HasExitCodeOffset = 12;
    const int ExitCodeOffset = 16;
    const int ExceptionPointersOffset = 24;
    const int CrashedAtOffset = 32;
    const int BlockSize = 64;
    const int Written = 1;

    readonly SafeMemoryMappedFileHandle? mapping;
    readonly SafeMemoryMappedViewHandle? viewHandle;
    // The view's address, taken once when it is mapped, so Write does no handle work.
    readonly nint view;
    readonly bool owner;
    volatile bool disposed;

    internal CrashCaptureChannel(Guid id, bool owner)
    {
        Id = id;
        this.owner = owner;
        // Kernel objects of all types share one namespace, so each gets its own suffix.
        var prefix = $@"Local\QuaroTro.CrashCapture.{id:N}";
        try
        {
            if (owner)
            {
                mapping = NativeMethods.CreateFileMapping(NativeMethods.InvalidHandleValue, 0,
                    NativeMethods.PAGE_READWRITE, 0, BlockSize, prefix + ".Signal");
                var error = Marshal.GetLastPInvokeError();
                if (mapping.IsInvalid)
                    throw new Win32Exception(error);
                // A fresh id must give a fresh block; an existing one belongs to someone else.
                if (error == NativeMethods.ERROR_ALREADY_EXISTS)
                    throw new InvalidOperationException("The crash channel already exists.");
                Crash = CreateEvent(prefix + ".Crash");
                DumpFinished = CreateEvent(prefix + ".DumpFinished");
                HelperReady = CreateEvent(prefix + ".HelperReady");
            }
            else
            {
                mapping = NativeMethods.OpenFileMapping(NativeMethods.FILE_MAP_READ, false, prefix + ".Signal");
                if (mapping.IsInvalid)
                    throw new Win32Exception(Marshal.GetLastPInvokeError());
                // OpenExisting throws WaitHandleCannotBeOpenedException when the owner is gone.
                Crash = EventWaitHandle.OpenExisting(prefix + ".Crash");
                DumpFinished = EventWaitHandle.OpenExisting(prefix + ".DumpFinished");
                HelperReady = EventWaitHandle.OpenExisting(prefix + ".HelperReady");
            }
            // Only the owner writes; the helper maps the block read-only.
            viewHandle = NativeMethods.MapViewOfFile(mapping,
                owner ? NativeMethods.FILE_MAP_READ | NativeMethods.FILE_MAP_WRITE : NativeMethods.FILE_MAP_READ,
                0, 0, BlockSize);
            if (viewHandle.IsInvalid)
                throw new Win32Exception(Marshal.GetLastPInvokeError());
            view = viewHandle.DangerousGetHandle();
        }
        catch
        {
            Dispose();
            throw;
        }
    }

    internal Guid Id { get; }

    /// <summary>Set by the application once a signal has been written for a crash.</summary>
    internal EventWaitHandle Crash { get; }

    /// <summary>Set by the helper when it is done reading the application's memory.</summary>
    internal EventWaitHandle DumpFinished { get; }

    /// <summary>Set by the helper once it has opened the channel and checked its parent.</summary>
    internal EventWaitHandle HelperReady { get; }

    /// <summary>
    /// Stores the signal in the shared block. It runs on the crashing thread, possibly inside the
    /// native exception filter, so it only makes plain stores into the view mapped at construction:
    /// no allocation, no lock and no call into the kernel.
    /// </summary>
    internal void Write(CrashSignal signal)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        // The helper's view is read-only; a store into it would fault.
        if (!owner)
            throw new InvalidOperationException("Only the owner writes to the crash channel.");
        Marshal.WriteInt32(view, StateOffset, 0);
        Thread.MemoryBarrier();
        Marshal.WriteInt32(view, TriggerOffset, (int)signal.Trigger);
        Marshal.WriteInt32(view, ThreadIdOffset, unchecked((int)signal.ThreadId));
        Marshal.WriteInt32(view, HasExitCodeOffset, signal.ExitCode.HasValue ? 1 : 0);
        Marshal.WriteInt32(view, ExitCodeOffset, unchecked((int)signal.ExitCode.GetValueOrDefault()));
        Marshal.WriteInt64(view, ExceptionPointersOffset, signal.ExceptionPointers);
        Marshal.WriteInt64(view, CrashedAtOffset, signal.CrashedAtUtc.Ticks);
        Thread.MemoryBarrier();
        Marshal.WriteInt32(view, StateOffset, Written);
    }

    /// <summary>
    /// Returns the stored signal, or the default one (CrashTrigger.None) when nothing has been
    /// written.
    /// </summary>
    internal CrashSignal Read()
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        if (Marshal.ReadInt32(view, StateOffset) != Written)
            return default;
        Thread.MemoryBarrier();
        var ticks = Marshal.ReadInt64(view, CrashedAtOffset);
        // A value out of DateTime's range can only come from a damaged block; the time of reading
        // is the closest stand-in then.
        var crashedAt = ticks >= DateTime.MinValue.Ticks && ticks <= DateTime.MaxValue.Ticks
            ? new DateTime(ticks, DateTimeKind.Utc)
            : DateTime.UtcNow;
        uint? exitCode = Marshal.ReadInt32(view, HasExitCodeOffset) != 0
            ? unchecked((uint)Marshal.ReadInt32(view, ExitCodeOffset))
            : null;
        return new CrashSignal(
            (CrashTrigger)Marshal.ReadInt32(view, TriggerOffset),
            unchecked((uint)Marshal.ReadInt32(view, ThreadIdOffset)),
            (nint)Marshal.ReadInt64(view, ExceptionPointersOffset),
            crashedAt,
            exitCode);
    }

    static EventWaitHandle CreateEvent(string name)
    {
        // Manual reset: each event is set once and must stay set for whoever waits later.
        var handle = new EventWaitHandle(false, EventResetMode.ManualReset, name, out var createdNew);
        if (!createdNew)
        {
            handle.Dispose();
            throw new InvalidOperationException("The crash channel already exists.");
        }
        return handle;
    }

    public void Dispose()
    {
        if (disposed)
            return;
        disposed = true;
        viewHandle?.Dispose();
        mapping?.Dispose();
        Crash?.Dispose();
        DumpFinished?.Dispose();
        HelperReady?.Dispose();
    }

    static class NativeMethods
    {
        internal const uint PAGE_READWRITE = 0x04;
        internal const uint FILE_MAP_WRITE = 0x0002;
        internal const uint FILE_MAP_READ = 0x0004;
        internal const int ERROR_ALREADY_EXISTS = 183;
        // With INVALID_HANDLE_VALUE the mapping is backed by the paging file, not by a file.
        internal static readonly nint InvalidHandleValue = -1;

        [DllImport("kernel32.dll", EntryPoint = "CreateFileMappingW", ExactSpelling = true,
            CharSet = CharSet.Unicode, SetLastError = true)]
        internal static extern SafeMemoryMappedFileHandle CreateFileMapping(nint hFile,
            nint lpFileMappingAttributes, uint flProtect, uint dwMaximumSizeHigh, uint dwMaximumSizeLow,
            string lpName);

        [DllImport("kernel32.dll", EntryPoint = "OpenFileMappingW", ExactSpelling = true,
            CharSet = CharSet.Unicode, SetLastError = true)]
        internal static extern SafeMemoryMappedFileHandle OpenFileMapping(uint dwDesiredAccess,
            bool bInheritHandle, string lpName);

        [DllImport("kernel32.dll", ExactSpelling = true, SetLastError = true)]
        internal static extern SafeMemoryMappedViewHandle MapViewOfFile(SafeMemoryMappedFileHandle hFileMappingObject,
            uint dwDesiredAccess, uint dwFileOffsetHigh, uint dwFileOffsetLow, nuint dwNumberOfBytesToMap);
    }
}
