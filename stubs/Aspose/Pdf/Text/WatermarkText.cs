// Part of the Aspose stand-in: fonts opened from bytes and the text state of a watermark's text.
// A font is registered with the process's one PDFsharp font resolver (StubFonts), which then
// embeds it when the text is drawn.
namespace Aspose.Pdf.Text
{
    public enum FontTypes
    {
        TTF,
        OTF,
    }

    public static class FontRepository
    {
        /// <summary>Opens a TrueType or OpenType font file's bytes for drawing text (PDFsharp reads both kinds alike).</summary>
        public static Font OpenFont(Stream fontStream, FontTypes fontType)
        {
            using var bytes = new MemoryStream();
            fontStream.CopyTo(bytes);
            var family = StubFonts.Register(bytes.ToArray());
            // PDFsharp checks the face when it first measures text with it; do that now so a font
            // it cannot use fails here.
            _ = new PdfSharp.Drawing.XFont(family, 12);
            return new Font { FamilyName = family };
        }
    }

    public sealed partial class Font
    {
        /// <summary>The family name StubFonts resolves to this font's bytes.</summary>
        internal string FamilyName { get; init; }
    }

    public sealed partial class TextState
    {
        public TextState()
        {
        }

        public TextState(double fontSize)
        {
            FontSize = (float)fontSize;
        }

        /// <summary>The font; DejaVu Sans when none is set.</summary>
        public Font Font { get; set; }

        /// <summary>The text colour; black when none is set.</summary>
        public Color ForegroundColor { get; set; }
    }
}
