// Part of the Aspose stand-in: lays text out on PDF pages (PDFsharp, in StubFonts' DejaVu family)
// for the converters that turn Word, PowerPoint, Excel, EPUB and XPS files into PDF. Text either
// flows from the top of pages of a set size, a new page starting when one is full, or is placed at
// given positions on pages of any size.
using Aspose.Pdf;
using PdfSharp.Drawing;
using PdfSharp.Pdf;

namespace Aspose
{
    internal sealed class TextPdfWriter : IDisposable
    {
        /// <summary>A4 in points, the page of flowing text unless the source names its own.</summary>
        public const double A4Width = 595.28;
        public const double A4Height = 841.89;

        private readonly PdfDocument pdf = new();
        private readonly XGraphics measure;
        private readonly Dictionary<(double Size, bool Bold), XFont> fonts = new();
        private XGraphics graphics;
        private bool flowing;
        private double cursor;

        public TextPdfWriter()
        {
            StubFonts.Ensure();
            measure = XGraphics.CreateMeasureContext(new XSize(A4Width, A4Height), XGraphicsUnit.Point, XPageDirection.Downwards);
        }

        /// <summary>The size of the pages flowing text starts.</summary>
        public double PageWidth { get; set; } = A4Width;

        public double PageHeight { get; set; } = A4Height;

        /// <summary>The blank border round flowing text, 2 cm unless the source names its own.</summary>
        public double Margin { get; set; } = 56.7;

        public double TextWidth => PageWidth - 2 * Margin;

        /// <summary>The distance from one line's top to the next for text of a size.</summary>
        public static double LineHeight(double size) => size * 1.2;

        /// <summary>The distance from a line's top to its baseline.</summary>
        public static double Ascent(double size) => size * 0.95;

        public double MeasureWidth(string text, double size, bool bold) => measure.MeasureString(text, Font(size, bold)).Width;

        /// <summary>Starts a page of its own size, for text placed at positions; flowing text after it starts a new page.</summary>
        public void AddPage(double width, double height)
        {
            graphics?.Dispose();
            var page = pdf.AddPage();
            page.Width = XUnit.FromPoint(width);
            page.Height = XUnit.FromPoint(height);
            graphics = XGraphics.FromPdfPage(page);
            flowing = false;
        }

        /// <summary>One line of text whose baseline starts at x, baseline (points from the page's top left).</summary>
        public void DrawText(string text, double x, double baseline, double size, bool bold, XColor color)
        {
            if (graphics == null)
            {
                AddPage(PageWidth, PageHeight);
            }
            if (text.Trim().Length > 0)
            {
                graphics.DrawString(text, Font(size, bold), new XSolidBrush(color), x, baseline, XStringFormats.BaseLineLeft);
            }
        }

        /// <summary>
        /// The text as lines no wider than width: broken at line breaks, then between words; a word
        /// wider than a line by itself is broken between characters. Tabs count as four spaces.
        /// </summary>
        public List<string> Wrap(string text, double size, bool bold, double width)
        {
            var lines = new List<string>();
            foreach (var paragraph in text.Replace("\t", "    ").Replace("\r\n", "\n").Split('\n'))
            {
                var line = "";
                foreach (var word in paragraph.Split(' '))
                {
                    var candidate = line.Length == 0 ? word : line + " " + word;
                    if (MeasureWidth(candidate, size, bold) <= width)
                    {
                        line = candidate;
                        continue;
                    }
                    if (line.Length > 0)
                    {
                        lines.Add(line);
                    }
                    line = word;
                    while (line.Length > 1 && MeasureWidth(line, size, bold) > width)
                    {
                        var fits = 1;
                        while (fits < line.Length - 1 && MeasureWidth(line[..(fits + 1)], size, bold) <= width)
                        {
                            fits++;
                        }
                        lines.Add(line[..fits]);
                        line = line[fits..];
                    }
                }
                lines.Add(line);
            }
            return lines;
        }

        /// <summary>Ends the page flowing text is on, so the next paragraph or row starts a new page.</summary>
        public void BreakPage()
        {
            flowing = false;
        }

        /// <summary>A paragraph of flowing text, wrapped to the text width, with half a line of space after it.</summary>
        public void WriteParagraph(string text, double size, bool bold)
        {
            foreach (var line in Wrap(text, size, bold, TextWidth))
            {
                var top = NextLine(LineHeight(size));
                DrawText(line, Margin, top + Ascent(size), size, bold, XColors.Black);
            }
            cursor += size / 2;
        }

        /// <summary>A row of flowing text in columns of the given widths, each cell wrapped within its column.</summary>
        public void WriteRow(IReadOnlyList<string> cells, IReadOnlyList<double> widths, double size)
        {
            const double padding = 4;
            var wrapped = cells.Select((cell, i) => Wrap(cell, size, false, Math.Max(widths[i] - padding, 1))).ToList();
            var lineCount = wrapped.Max(lines => lines.Count);
            for (int line = 0; line < lineCount; line++)
            {
                var top = NextLine(LineHeight(size));
                var x = Margin;
                for (int i = 0; i < wrapped.Count; i++)
                {
                    if (line < wrapped[i].Count)
                    {
                        DrawText(wrapped[i][line], x, top + Ascent(size), size, false, XColors.Black);
                    }
                    x += widths[i];
                }
            }
        }

        public void Save(string fileName)
        {
            using var file = File.Create(fileName);
            Save(file);
        }

        public MemoryStream ToStream()
        {
            var stream = new MemoryStream();
            Save(stream);
            stream.Position = 0;
            return stream;
        }

        public void Dispose()
        {
            graphics?.Dispose();
            measure.Dispose();
            pdf.Dispose();
        }

        private void Save(Stream stream)
        {
            graphics?.Dispose();
            graphics = null;
            if (pdf.PageCount == 0)
            {
                // A PDF needs a page, so a source without text gives one blank page.
                AddPage(PageWidth, PageHeight);
                graphics.Dispose();
                graphics = null;
            }
            pdf.Save(stream, false);
        }

        /// <summary>The top of the next line of flowing text, on a new page when the line no longer fits.</summary>
        private double NextLine(double height)
        {
            if (!flowing || cursor + height > PageHeight - Margin)
            {
                AddPage(PageWidth, PageHeight);
                flowing = true;
                cursor = Margin;
            }
            var top = cursor;
            cursor += height;
            return top;
        }

        private XFont Font(double size, bool bold)
        {
            if (!fonts.TryGetValue((size, bold), out var font))
            {
                fonts[(size, bold)] = font = new XFont(StubFonts.DefaultFamily, size, bold ? XFontStyleEx.Bold : XFontStyleEx.Regular);
            }
            return font;
        }
    }
}
