using System.IO;

namespace QuaroTro;

/// <summary>
/// Sent to the preview worker as JSON inside each request, so property names are part of that
/// exchange.
/// </summary>
internal sealed record WatermarkOptions
{
    public string Kind { get; init; } = "image";
    public string ImagePath { get; init; } = "";
    public string Text { get; init; } = "";
    public string FontPath { get; init; } = "";
    public int FontFaceIndex { get; init; }
    public double FontSize { get; init; } = 48;
    public string Color { get; init; } = "#808080";
    /// <summary>
    /// Default of 50 with Spacing also 50; the range comes from the UI and the worker, not from
    /// this record.
    /// </summary>
    public double Transparency { get; init; } = 50;
    public double Angle { get; init; }
    public string Placement { get; init; } = "center";
    public double Spacing { get; init; } = 50;
}

// The worker keeps its stdout reserved for JSON; the readable message belongs
// to the WPF process, where application localization is active.
internal sealed class WatermarkPreviewStoppedException : IOException
{
    public WatermarkPreviewStoppedException()
        : base(LocalizationManager.GetString("Watermark_PreviewStopped")) { }
}
