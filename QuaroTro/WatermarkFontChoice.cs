/*
 * Builds, once and off the UI thread, a sorted list of installed font faces that may be used for
 * watermark text. Installed is lazy: the first access starts Load on the thread pool and every
 * later caller shares that same task. Each entry keeps the file path and face index needed to open
 * the face again, plus the code points it can actually draw.
 */
using System.Globalization;
using System.IO;
using System.Windows.Media;

namespace QuaroTro;

public sealed class WatermarkFontChoice
{
    internal static readonly Lazy<Task<IReadOnlyList<WatermarkFontChoice>>> Installed =
        new(() => Task.Run(Load));

    public required string DisplayName { get; init; }
    public required string Path { get; init; }
    public int FaceIndex { get; init; }
    internal HashSet<int> Characters { get; init; } = [];

    static IReadOnlyList<WatermarkFontChoice> Load()
    {
        var fonts = new List<WatermarkFontChoice>();
        var identity = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (Typeface typeface in Fonts.SystemTypefaces)
        {
            try
            {
                // Skips faces with no glyph typeface, faces not backed by a local file, faces
                // whose embedding rights are neither installable nor editable, and repeats of a
                // font URI already seen.
                if (!typeface.TryGetGlyphTypeface(out GlyphTypeface glyph) ||
                    !glyph.FontUri.IsFile ||
                    glyph.EmbeddingRights is not (FontEmbeddingRight.Installable
                        or FontEmbeddingRight.Editable) ||
                    !identity.Add(glyph.FontUri.AbsoluteUri))
                    continue;
                // A fragment such as "#2" selects face 2; with no fragment TryParse fails and
                // leaves face at 0.
                int.TryParse(glyph.FontUri.Fragment.TrimStart('#'), out int face);
                fonts.Add(new WatermarkFontChoice
                {
                    DisplayName = Name(glyph.FamilyNames) + " — " + Name(glyph.FaceNames),
                    Path = glyph.FontUri.LocalPath,
                    FaceIndex = face,
                    Characters = [..glyph.CharacterToGlyphMap.Where(entry => entry.Value != 0).Select(entry => entry.Key)]
                });
            }
            catch (Exception ex) when (ex is IOException or ArgumentException
                or FormatException or UnauthorizedAccessException or NotSupportedException)
            {
            }
        }
        return [.. fonts.OrderBy(font => font.DisplayName, StringComparer.CurrentCultureIgnoreCase)];
    }

    /// <summary>
    /// Prefers the current UI culture's name, then en-US, then any name at all, and finally an
    /// empty string.
    /// </summary>
    static string Name(IDictionary<CultureInfo, string> names)
    {
        foreach (string culture in new[] { CultureInfo.CurrentUICulture.Name, "en-US" })
            if (names.TryGetValue(CultureInfo.GetCultureInfo(culture), out string? value))
                return value;
        return names.Values.FirstOrDefault() ?? "";
    }
}
