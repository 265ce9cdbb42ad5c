/*
 * Captures a crash of a watched parent process into a per-crash folder under local application
 * data, packages it and posts it to a fixed HTTPS endpoint. The crashing process first writes its
 * managed exception as exception.json through WriteManagedException. CaptureAndUploadAsync then
 * writes a minidump of the parent through WindowsMiniDump, releases the channel's DumpFinished
 * event, merges the managed exception into the metadata, zips the dump with a manifest, writes
 * metadata.json and uploads. UploadPendingAsync retries folders left by earlier runs. A folder is
 * removed only after the server returns a receipt whose CrashId matches the folder's Guid, so
 * failed uploads stay on disk for a later attempt.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Win32;

namespace QuaroTro;

internal static class CrashReportQueue
{
    static CrashReportQueue ()
    {
        // Redirects are not followed, so a 3xx answer is not a success status and the report stays
        // queued.
        HttpClientHandler handler = new ()
        {
            AllowAutoRedirect = false
        };
        // A receipt is small; a response body over 64 KiB throws, the exception is swallowed in
        // UploadReportAsync, and the report is kept.
        Http = new HttpClient (handler)
        {
            Timeout = TimeSpan.FromMinutes (2),
            MaxResponseContentBufferSize = 64 * 1024
        };
        // Web defaults give camelCase names and case-insensitive reading, and the relaxed encoder
        // leaves non-ASCII text in messages unescaped.
        JsonOptions = new JsonSerializerOptions (JsonSerializerDefaults.Web)
        {
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
        };
        // Each report lives in Root\<id>, where the id is the Guid in "N" format (32 hex digits,
        // no dashes).
        Root = Path.Combine (Environment.GetFolderPath (Environment.SpecialFolder.LocalApplicationData), "QuaroTro", "CrashReports");
    }

    internal static void WriteManagedException (Guid id, Exception exception)
    {
        string path = ReportPath (id);
        Directory.CreateDirectory (path);
        // The budget caps the whole exception tree at 8 nodes: each node decrements it on entry,
        // and no child is added once it reaches 0, so an AggregateException with 20 inner
        // exceptions records the root and its first 7 children.
        int budget = 8;
        WriteJson (Path.Combine (path, ManagedFile), BuildException (exception, ref budget));
    }

    private static ManagedException BuildException (Exception exception, ref int budget)
    {
        --budget;
        List<ManagedException> inner = [];
        // An AggregateException contributes all of its InnerExceptions, while any other exception
        // follows its single InnerException chain.
        IEnumerable<Exception> children = exception is AggregateException aggregate ? aggregate.InnerExceptions : exception.InnerException is null ? [] : [exception.InnerException];
        foreach (Exception child in children)
        {
            if (budget == 0)
            {
                break;
            }
            inner.Add (BuildException (child, ref budget));
        }
        // File names and line numbers are not requested, so frames carry only method names.
        string stack = new StackTrace (exception, fNeedFileInfo: false).ToString ();
        // Type, message and stack are cut to 255, 2048 and 6000 characters so one large exception
        // cannot bloat the report.
        return new (Limit (exception.GetType ().FullName ?? exception.GetType ().Name, 255), Limit (exception.Message, 2048), Limit (stack, 6000), exception.HResult, inner);
    }

    internal static async Task CaptureAndUploadAsync (CrashCaptureChannel channel, Process parent, CrashSignal signal)
    {
        string directory = ReportPath (channel.Id);
        string dump = Path.Combine (directory, "crash.dmp");
        string archive = Path.Combine (directory, ArchiveFile);
        string? dumpError = null;
        bool dumpWasWritten = false;
        bool hasExceptionContext = false;
        uint? dumpExceptionCode = null;
        string? exceptionAddress = null;
        List<CrashModule> modules = [];
        try
        {
            Directory.CreateDirectory (directory);
            // If the parent is already gone, no dump is attempted, but metadata is still written
            // and uploaded with the reason.
            if (parent.HasExited)
            {
                dumpError = "The application exited before its memory could be read.";
            }
            else
            {
                (dumpExceptionCode, exceptionAddress) = WindowsMiniDump.ReadException (parent, signal.ExceptionPointers);
                // The return value of Write becomes HasExceptionContext, and dumpWasWritten is set
                // only once Write returns without throwing.
                hasExceptionContext = WindowsMiniDump.Write (dump, parent, signal);
                dumpWasWritten = true;
                modules = WindowsMiniDump.Modules (parent);
            }
        }
        catch (Exception exception)
        {
            dumpError = DescribeFailure (exception);
        }
        finally
        {
            // The event is set on every path, success or failure, and before the slower archive
            // and upload steps.
            channel.DumpFinished.Set ();
        }
        // The crashing process writes exception.json; a missing or unreadable file yields null.
        ManagedException? managed = ReadManagedException (directory);
        // ExceptionCode prefers the native code read from the dump, otherwise it reinterprets the
        // managed HResult as unsigned, so -2146233088 becomes 0x80131500; a ThreadId of 0 is
        // recorded as null.
        CrashMetadata metadata = new (channel.Id, 1, "QuaroTro", "26.12.04", typeof (App).Module.ModuleVersionId, typeof (App).Assembly.GetCustomAttribute<AssemblyConfigurationAttribute> ()?.Configuration ?? "Unknown", GetWindowsVersion (), RuntimeInformation.OSArchitecture.ToString (), RuntimeInformation.ProcessArchitecture.ToString (), RuntimeInformation.FrameworkDescription, signal.CrashedAtUtc, TriggerName (signal.Trigger), managed?.Type, dumpExceptionCode ?? (managed is null ? null : unchecked((uint)managed.HResult)), parent.Id, signal.ThreadId == 0 ? null : signal.ThreadId, exceptionAddress, signal.ExitCode, hasExceptionContext, dumpError, GetPackageFullName (), managed, false);
        // When the serialized metadata exceeds 256 KiB, inner exceptions are dropped, the
        // top-level exception is kept and DiagnosticsTruncated is set.
        if (managed is not null && JsonSerializer.SerializeToUtf8Bytes (metadata, JsonOptions).Length > MaxMetadataBytes)
        {
            metadata = metadata with { Exception = managed with { Inner = [] }, DiagnosticsTruncated = true };
        }
        if (dumpWasWritten)
        {
            try
            {
                CreateArchive (archive, dump, metadata, modules);
                // An oversized archive is discarded; the metadata is still uploaded, and
                // HasExceptionContext is cleared because no dump goes with it.
                if (new FileInfo (archive).Length > MaxArchiveBytes)
                {
                    DeleteFile (archive);
                    metadata = metadata with { HasExceptionContext = false, DumpError = "Compressed dump exceeds 64 MiB." };
                }
            }
            catch (Exception exception)
            {
                // A partial archive left by a failed write is removed.
                DeleteFile (archive);
                metadata = metadata with { HasExceptionContext = false, DumpError = DescribeFailure (exception) };
            }
        }
        // The raw dump is deleted on every path, so only the compressed archive is kept.
        DeleteFile (dump);
        // metadata.json is written before exception.json is deleted, so the managed details are
        // never lost in between, and its presence is what marks the folder as ready for
        // UploadPendingAsync.
        WriteJson (Path.Combine (directory, MetadataFile), metadata);
        DeleteFile (Path.Combine (directory, ManagedFile));
        await UploadReportAsync (directory);
    }

    private static void CreateArchive (string path, string dump, CrashMetadata metadata, List<CrashModule> modules)
    {
        using ZipArchive archive = ZipFile.Open (path, ZipArchiveMode.Create);
        _ = archive.CreateEntryFromFile (dump, "crash.dmp", CompressionLevel.Fastest);
        using Stream output = archive.CreateEntry ("manifest.json", CompressionLevel.Fastest).Open ();
        // The manifest is an anonymous object with "metadata" and "modules" properties.
        JsonSerializer.Serialize (output, new { metadata, modules }, JsonOptions);
    }

    internal static async Task UploadPendingAsync (Guid exclude)
    {
        try
        {
            if (!Directory.Exists (Root))
            {
                return;
            }
            foreach (string directory in Directory.EnumerateDirectories (Root))
            {
                // Folders not named as an "N" Guid, the excluded current crash, and folders
                // without metadata.json (capture not finished) are skipped.
                if (!Guid.TryParseExact (Path.GetFileName (directory), "N", out Guid id) || id == exclude || !File.Exists (Path.Combine (directory, MetadataFile)))
                {
                    continue;
                }
                // Reports are uploaded one at a time; an exception while enumerating ends the scan
                // silently.
                await UploadReportAsync (directory);
            }
        }
        catch (Exception)
        {
        }
    }

    private static async Task UploadReportAsync (string directory)
    {
        string metadata = Path.Combine (directory, MetadataFile);
        string archive = Path.Combine (directory, ArchiveFile);
        try
        {
            // Opening the lock with FileShare.None makes a second uploader of the same folder fail
            // to open it, and that exception is swallowed; DeleteOnClose removes the lock file
            // when it is released.
            using (FileStream uploadLock = new (Path.Combine (directory, "upload.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None, 1, FileOptions.DeleteOnClose))
            {
                // Metadata is checked again under the lock because another uploader may have
                // finished and deleted it meanwhile.
                if (!File.Exists (metadata))
                {
                    return;
                }
                using (MultipartFormDataContent content = new ()
                {
                    { new ByteArrayContent (await File.ReadAllBytesAsync (metadata)) { Headers = { ContentType = new ("application/json") { CharSet = "utf-8" } } }, "metadata" }
                })
                {
                    if (File.Exists (archive))
                    {
                        // The archive is optional; metadata alone is uploaded when there is no
                        // dump.
                        content.Add (new StreamContent (File.OpenRead (archive)) { Headers = { ContentType = new ("application/zip") } }, "archive", "crash.zip");
                    }
                    using HttpResponseMessage response = await Http.PostAsync (UploadEndpoint, content);
                    // On a failed status, or a folder name that is not a Guid, the files stay on
                    // disk for a later retry.
                    if (!response.IsSuccessStatusCode || !Guid.TryParseExact (Path.GetFileName (directory), "N", out Guid expected))
                    {
                        return;
                    }
                    Stream stream = await response.Content.ReadAsStreamAsync ();
                    try
                    {
                        UploadReceipt? receipt = await JsonSerializer.DeserializeAsync<UploadReceipt?> (stream, JsonOptions);
                        // The receipt must echo this folder's id, otherwise the report is treated
                        // as not accepted.
                        if (receipt is null || receipt.CrashId != expected)
                        {
                            return;
                        }
                    }
                    finally
                    {
                        await stream.DisposeAsync ();
                    }
                }
                // The report files are deleted while the lock is still held.
                File.Delete (metadata);
                DeleteFile (archive);
            }
            // This delete is non-recursive, so it throws if other files remain, and that exception
            // is swallowed.
            Directory.Delete (directory);
        }
        catch (Exception)
        {
        }
    }

    private static ManagedException? ReadManagedException (string directory)
    {
        string path = Path.Combine (directory, ManagedFile);
        try
        {
            if (File.Exists (path))
            {
                using FileStream stream = File.OpenRead (path);
                // Any read or parse error falls through to the catch and yields null.
                return JsonSerializer.Deserialize<ManagedException> (stream, JsonOptions);
            }
        }
        catch (Exception)
        {
        }
        return null;
    }

    private static void WriteJson<T> (string path, T value)
    {
        // The value is written to a .tmp file, flushed to disk, then renamed over the target, so
        // readers see either the old file or a complete new one.
        string temporary = path + ".tmp";
        using (FileStream stream = new (temporary, FileMode.Create, FileAccess.Write, FileShare.None))
        {
            JsonSerializer.Serialize (stream, value, JsonOptions);
            stream.Flush (flushToDisk: true);
        }
        File.Move (temporary, path, overwrite: true);
    }

    private static void DeleteFile (string path)
    {
        try
        {
            // Only IO and access errors are ignored; any other exception reaches the caller.
            File.Delete (path);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
        }
    }

    private static string GetWindowsVersion ()
    {
        Version version = Environment.OSVersion.Version;
        try
        {
            using RegistryKey? key = Registry.LocalMachine.OpenSubKey (@"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
            // The UBR revision is appended to the build, so build 10.0.22631 with UBR 4460 gives
            // "10.0.22631.4460"; without it the plain OS version is returned.
            if (key?.GetValue ("UBR") is int revision && revision >= 0)
            {
                return new Version (version.Major, version.Minor, version.Build, revision).ToString ();
            }
        }
        catch (Exception)
        {
        }
        return version.ToString ();
    }

    [DllImport ("kernel32.dll", ExactSpelling = true, CharSet = CharSet.Unicode)]
    private static extern int GetCurrentPackageFullName (ref uint length, StringBuilder packageFullName);

    private static string? GetPackageFullName ()
    {
        // The call returns 0 on success; any nonzero result, such as when the process has no
        // package identity, gives null.
        uint length = 256;
        StringBuilder value = new ((int)length);
        return GetCurrentPackageFullName (ref length, value) == 0 ? value.ToString () : null;
    }

    /// <summary>
    /// Any trigger not listed maps to "abnormal-exit".
    /// </summary>
    private static string TriggerName (CrashTrigger trigger) => trigger switch
    {
        CrashTrigger.Dispatcher => "dispatcher",
        CrashTrigger.AppDomain => "app-domain",
        CrashTrigger.Startup => "startup",
        CrashTrigger.Native => "native",
        _ => "abnormal-exit"
    };

    /// <summary>
    /// Only the type name is kept, plus the native error code for Win32Exception, so
    /// NativeErrorCode 5 gives "Win32Exception (0x00000005)".
    /// </summary>
    private static string DescribeFailure (Exception exception)
    {
        return exception is Win32Exception nativeException
            ? $"{exception.GetType ().Name} (0x{unchecked ((uint)nativeException.NativeErrorCode):X8})"
            : exception.GetType ().Name;
    }

    /// <summary>
    /// Returns the first count UTF-16 characters when the string is longer.
    /// </summary>
    private static string Limit (string value, int count) => value.Length <= count ? value : value[..count];

    private static string ReportPath (Guid id) => Path.Combine (Root, id.ToString ("N"));

    private static readonly Uri UploadEndpoint = new ("https://reports.contoso.example/crash/windows");
    private static readonly HttpClient Http;
    private static readonly JsonSerializerOptions JsonOptions;
    private static readonly string Root;
    /// <summary>
    /// The archive may be at most 64 MiB and the serialized metadata at most 256 KiB.
    /// </summary>
    private const long MaxArchiveBytes = 64L * 1024 * 1024;
    private const int MaxMetadataBytes = 256 * 1024;
    private const string MetadataFile = "metadata.json";
    private const string ArchiveFile = "archive.zip";
    private const string ManagedFile = "exception.json";

    /// <summary>
    /// Only the crashId of the server's response body is read, and it must match the uploaded
    /// folder.
    /// </summary>
    private sealed record UploadReceipt (Guid CrashId);

    /// <summary>
    /// Inner makes the exception a tree, bounded to 8 nodes by BuildException.
    /// </summary>
    private sealed record ManagedException (string? Type, string? Message, string? StackTrace, int HResult, List<ManagedException> Inner);

    /// <summary>
    /// Serialized with the web options, so properties appear in camelCase; SchemaVersion is always
    /// 1 here.
    /// </summary>
    private sealed record CrashMetadata (Guid CrashId, ushort SchemaVersion, string Product, string AppVersion, Guid BuildId, string BuildConfiguration, string WindowsVersion, string OsArch, string ProcessArch, string RuntimeVersion, DateTime CrashedAtUtc, string CaptureSource, string? ExceptionType, uint? ExceptionCode, int ProcessId, uint? ThreadId, string? ExceptionAddress, uint? ExitCode, bool HasExceptionContext, string? DumpError, string? PackageFullName, ManagedException? Exception, bool DiagnosticsTruncated);
}
