/*
 * Renders watermark previews through a long-lived worker process, sending one JSON request line on
 * its stdin and reading one JSON reply line from its stdout. The gate lets only one request run at
 * a time, so each reply is read before the next request is written and the two streams stay
 * paired. The worker is started on demand and restarted whenever it has exited. DisposeAsync kills
 * it and waits for it to end.
 */
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Threading;

namespace QuaroTro;

// A persistent worker process renders previews outside the WPF process.
internal sealed class WatermarkPreviewClient : IAsyncDisposable
{
    readonly SemaphoreSlim gate = new(1, 1);
    Process? process;
    volatile bool disposed;

    public async Task RenderAsync(long id, string source, string output,
        WatermarkOptions settings, CancellationToken token)
    {
        await gate.WaitAsync(token).ConfigureAwait(false);
        try
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            token.ThrowIfCancellationRequested();
            // The output directory of the request that starts the worker is passed to it as an
            // argument and stays fixed until the worker is restarted.
            if (process is null || process.HasExited)
            {
                process?.Dispose();
                var publish = Path.Combine(AppContext.BaseDirectory, "publish");
                var worker = new ProcessStartInfo(Path.Combine(publish, "PDFOfficeBack.exe"))
                {
                    WorkingDirectory = publish,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    RedirectStandardInput = true, RedirectStandardOutput = true,
                    RedirectStandardError = true, StandardInputEncoding = new UTF8Encoding(false),
                    StandardOutputEncoding = Encoding.UTF8
                };
                worker.ArgumentList.Add("WatermarkPreviewSession");
                worker.ArgumentList.Add(Path.GetDirectoryName(output)!);
                process = Process.Start(worker) ?? throw new IOException("Unable to start PDFOfficeBack.exe");
                // Stderr is read to the end and discarded so the worker cannot block on a full
                // error pipe.
                _ = DrainErrorAsync(process.StandardError);
            }
            await process.StandardInput.WriteLineAsync(JsonSerializer.Serialize(
                new { Id = id, Source = source, Output = output, Settings = settings })).ConfigureAwait(false);
            await process.StandardInput.FlushAsync().ConfigureAwait(false);
            // A null line means the worker closed its stdout, usually because it stopped.
            var line = await process.StandardOutput.ReadLineAsync().ConfigureAwait(false);
            if (line is null)
                throw new WatermarkPreviewStoppedException();
            using var result = JsonDocument.Parse(line);
            if (result.RootElement.GetProperty("Id").GetInt64() != id)
                throw new IOException("Unexpected preview response.");
            // Cancellation is checked only after the reply is read, so a cancelled request still
            // consumes its own line and the next request does not read a stale reply.
            token.ThrowIfCancellationRequested();
            // A null or empty Error counts as success.
            if (result.RootElement.GetProperty("Error").GetString() is { Length: > 0 } error)
                throw new InvalidDataException(error);
        }
        finally
        {
            gate.Release();
        }
    }

    static async Task DrainErrorAsync(StreamReader reader)
    {
        try { await reader.ReadToEndAsync().ConfigureAwait(false); }
        catch (IOException) { }
        catch (ObjectDisposedException) { }
    }

    public async ValueTask DisposeAsync()
    {
        disposed = true;
        // The worker is killed before the gate is awaited, so a request blocked on ReadLineAsync
        // reads null, throws and releases the gate instead of holding up disposal.
        try { if (process is { HasExited: false }) process.Kill(entireProcessTree: true); }
        catch (InvalidOperationException) { }
        await gate.WaitAsync().ConfigureAwait(false);
        try
        {
            if (process is not null)
            {
                if (!process.HasExited)
                    process.Kill(entireProcessTree: true);
                await process.WaitForExitAsync().ConfigureAwait(false);
                process.Dispose();
                process = null;
            }
        }
        finally
        {
            gate.Release();
        }
    }
}
