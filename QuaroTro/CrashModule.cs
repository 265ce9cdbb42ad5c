namespace QuaroTro;

/// <summary>
/// One module loaded in the crashed process, as listed in the crash report's manifest.json. The
/// base address is a hex string ("0x00007FF8..."), like the exception address in the metadata;
/// Version is null when the file has no version resource or can no longer be read.
/// </summary>
internal sealed record CrashModule(
    string Name,
    string Path,
    string BaseAddress,
    int Size,
    string? Version);
