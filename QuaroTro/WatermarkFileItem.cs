/*
 * Holds one listed file, showing its bare file name and a rose background when it has no pages.
 */
using System.IO;
using System.Windows.Media;

namespace QuaroTro;

public sealed class WatermarkFileItem
{
    public required string FileName { get; init; }
    public string DisplayName => Path.GetFileName(FileName);
    public int PageCount { get; init; }
    public Brush BackgroundColor => PageCount <= 0 ? Brushes.MistyRose : Brushes.White;
}
