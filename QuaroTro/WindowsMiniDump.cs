using Microsoft.Win32.SafeHandles;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;

namespace QuaroTro;

/// <summary>
/// Reads the crashed application from the helper process: the exception it stopped on, a
/// minidump, and its module list. The helper is the same executable, so pointer sizes match.
/// </summary>
internal static class WindowsMiniDump
{
    // Thread, handle and memory-region data plus the private read/write memory, which holds the
    // managed heap, so the dump can be opened with the .NET debugging tools. Unreadable pages are
    // skipped rather than failing the dump.
    const uint DumpType =
        NativeMethods.MiniDumpWithDataSegs
        | NativeMethods.MiniDumpWithHandleData
        | NativeMethods.MiniDumpWithUnloadedModules
        | NativeMethods.MiniDumpWithPrivateReadWriteMemory
        | NativeMethods.MiniDumpWithFullMemoryInfo
        | NativeMethods.MiniDumpWithThreadInfo
        | NativeMethods.MiniDumpIgnoreInaccessibleMemory;

    /// <summary>
    /// Reads the exception code and address through the EXCEPTION_POINTERS the application
    /// published, which point into the application's memory. Gives (null, null) when there are no
    /// pointers or they can't be read, and a null address when only the code can.
    /// </summary>
    internal static (uint? Code, string? Address) ReadException(Process process, nint exceptionPointers)
    {
        if (exceptionPointers == 0)
            return (null, null);
        // EXCEPTION_POINTERS starts with the EXCEPTION_RECORD pointer.
        if (!NativeMethods.ReadProcessMemory(process.SafeHandle, exceptionPointers, out nint record, IntPtr.Size, out _)
            || record == 0)
            return (null, null);
        // EXCEPTION_RECORD: DWORD ExceptionCode, DWORD ExceptionFlags, the chained record pointer,
        // then ExceptionAddress, i.e. offset 16 on 64-bit and 12 on 32-bit.
        if (!NativeMethods.ReadProcessMemory(process.SafeHandle, record, out uint code, sizeof(uint), out _))
            return (null, null);
        var address = NativeMethods.ReadProcessMemory(process.SafeHandle, record + 8 + IntPtr.Size,
            out nint exceptionAddress, IntPtr.Size, out _)
            ? FormatAddress(exceptionAddress)
            : null;
        return (code, address);
    }

    /// <summary>
    /// Writes the dump to dumpPath. With exception pointers and a thread id in the signal, the
    /// exception context goes into the dump; if dbghelp refuses those pointers the dump is written
    /// again without them. Returns whether the context was included; throws Win32Exception when no
    /// dump could be written at all.
    /// </summary>
    internal static bool Write(string dumpPath, Process process, CrashSignal signal)
    {
        if (signal.ExceptionPointers != 0 && signal.ThreadId != 0)
        {
            var exception = new NativeMethods.MinidumpExceptionInformation
            {
                ThreadId = signal.ThreadId,
                ExceptionPointers = signal.ExceptionPointers,
                // The pointers are addresses in the application, not in this process.
                ClientPointers = 1
            };
            int error;
            using (var file = new FileStream(dumpPath, FileMode.Create, FileAccess.ReadWrite, FileShare.None))
            {
                if (NativeMethods.MiniDumpWriteDump(process.SafeHandle, (uint)process.Id, file.SafeFileHandle,
                    DumpType, ref exception, 0, 0))
                    return true;
                // Taken before the file is closed, which would overwrite it.
                error = Marshal.GetLastPInvokeError();
            }
            Trace.TraceWarning("Minidump with exception context failed (0x{0:X8}).", error);
        }
        // A fresh file each time, so nothing of a failed attempt is left in it.
        using (var file = new FileStream(dumpPath, FileMode.Create, FileAccess.ReadWrite, FileShare.None))
        {
            if (!NativeMethods.MiniDumpWriteDump(process.SafeHandle, (uint)process.Id, file.SafeFileHandle,
                DumpType, 0, 0, 0))
                throw new Win32Exception(Marshal.GetLastPInvokeError());
        }
        return false;
    }

    /// <summary>
    /// Lists the modules loaded in the process. Process.Modules throws Win32Exception when the
    /// process has gone; a module whose file has no readable version gets a null Version.
    /// </summary>
    internal static List<CrashModule> Modules(Process process)
    {
        var modules = new List<CrashModule>();
        foreach (ProcessModule module in process.Modules)
        {
            using (module)
            {
                modules.Add(new CrashModule(
                    module.ModuleName,
                    module.FileName,
                    FormatAddress(module.BaseAddress),
                    module.ModuleMemorySize,
                    ReadVersion(module.FileName)));
            }
        }
        return modules;
    }

    static string? ReadVersion(string path)
    {
        try
        {
            var info = FileVersionInfo.GetVersionInfo(path);
            // The numeric parts, since FileVersion is free text ("10.0.19041.1 (WinBuild...)").
            return info.FileVersion is null
                ? null
                : new Version(info.FileMajorPart, info.FileMinorPart, info.FileBuildPart, info.FilePrivatePart)
                    .ToString();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    static string FormatAddress(nint address) =>
        "0x" + ((nuint)address).ToString(IntPtr.Size == 8 ? "X16" : "X8", CultureInfo.InvariantCulture);

    static class NativeMethods
    {
        internal const uint MiniDumpWithDataSegs = 0x00000001;
        internal const uint MiniDumpWithHandleData = 0x00000004;
        internal const uint MiniDumpWithUnloadedModules = 0x00000020;
        internal const uint MiniDumpWithPrivateReadWriteMemory = 0x00000200;
        internal const uint MiniDumpWithFullMemoryInfo = 0x00000800;
        internal const uint MiniDumpWithThreadInfo = 0x00001000;
        internal const uint MiniDumpIgnoreInaccessibleMemory = 0x00020000;

        /// <summary>MINIDUMP_EXCEPTION_INFORMATION; dbghelp.h packs its structures to 4 bytes.</summary>
        [StructLayout(LayoutKind.Sequential, Pack = 4)]
        internal struct MinidumpExceptionInformation
        {
            internal uint ThreadId;
            internal nint ExceptionPointers;
            internal int ClientPointers;
        }

        // Loaded from System32 only, never from the application's folder.
        [DllImport("dbghelp.dll", ExactSpelling = true, SetLastError = true)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        [return: MarshalAs(UnmanagedType.Bool)]
        internal static extern bool MiniDumpWriteDump(SafeProcessHandle hProcess, uint processId,
            SafeFileHandle hFile, uint dumpType, ref MinidumpExceptionInformation exceptionParam,
            nint userStreamParam, nint callbackParam);

        [DllImport("dbghelp.dll", ExactSpelling = true, SetLastError = true)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        [return: MarshalAs(UnmanagedType.Bool)]
        internal static extern bool MiniDumpWriteDump(SafeProcessHandle hProcess, uint processId,
            SafeFileHandle hFile, uint dumpType, nint exceptionParam, nint userStreamParam, nint callbackParam);

        [DllImport("kernel32.dll", ExactSpelling = true, SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        internal static extern bool ReadProcessMemory(SafeProcessHandle hProcess, nint lpBaseAddress,
            out nint lpBuffer, nint nSize, out nint lpNumberOfBytesRead);

        [DllImport("kernel32.dll", ExactSpelling = true, SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        internal static extern bool ReadProcessMemory(SafeProcessHandle hProcess, nint lpBaseAddress,
            out uint lpBuffer, nint nSize, out nint lpNumberOfBytesRead);
    }
}
