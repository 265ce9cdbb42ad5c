/*
 * Data holders for watermark options and preview requests, with defaults for any value not set: an
 * image watermark, size 48, color #808080, transparency 90, centre placement and spacing 50.
 */
namespace PDFOfficeBack
{
    public sealed class WatermarkSettings
    {
        public int FontFaceIndex { get; set; }
        public double Angle { get; set; }
        public string Kind { get; set; } = "image";
        public string ImagePath { get; set; } = "";
        public string Text { get; set; } = "";
        public string FontPath { get; set; } = "";
        public double FontSize { get; set; } = 48;
        public string Color { get; set; } = "#808080";
        /// <summary>
        /// Main stores 100 minus the opacity percentage here, so the default 90 matches opacity 10.
        /// </summary>
        public double Transparency { get; set; } = 90;
        public string Placement { get; set; } = "center";
        public double Spacing { get; set; } = 50;
    }

    public sealed class PreviewRequest
    {
        public long Id { get; set; }
        public WatermarkSettings Settings { get; set; }
        public string Source { get; set; } = "";
        public string Output { get; set; } = "";
    }
}
