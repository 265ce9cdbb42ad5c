// Part of the Aspose stand-in: the options for saving a PDF as docx, xlsx, pptx and epub. Each
// writes the document's text as PdfText reads it (lines top to bottom, words left to right); the
// writers live in WordExport.cs, ExcelExport.cs, SlidesExport.cs, EpubExport.cs and HtmlExport.cs.
using System.Text;
using System.Xml;

namespace Aspose.Pdf
{
    public sealed class DocSaveOptions : SaveOptions
    {
        public enum DocFormat { Doc, DocX }

        public enum RecognitionMode { Textbox, Flow, EnhancedFlow }

        /// <summary>Always written as DocX; Doc is kept as a plain property.</summary>
        public DocFormat Format { get; set; }

        /// <summary>Kept as a plain property: bullets stay part of the paragraph text.</summary>
        public bool RecognizeBullets { get; set; }

        /// <summary>Kept as a plain property: words of a line are always joined by one space.</summary>
        public float RelativeHorizontalProximity { get; set; }

        /// <summary>Flow and EnhancedFlow join the lines of a block into one paragraph; Textbox keeps each line as a paragraph.</summary>
        public RecognitionMode Mode { get; set; } = RecognitionMode.Textbox;

        internal override void Save(Document document, string outputFileName) =>
            WordExport.Save(PdfText.Read(document), Mode != RecognitionMode.Textbox, outputFileName);
    }

    public sealed class ExcelSaveOptions : SaveOptions
    {
        public enum ExcelFormat { XMLSpreadSheet2003, XLSX, CSV, XLSM, ODS }

        public enum ConversionEngines { LegacyEngine, NewEngine }

        /// <summary>Always written as XLSX; the other formats are kept as a plain property.</summary>
        public ExcelFormat Format { get; set; }

        /// <summary>True puts every page on one worksheet; false gives each page its own.</summary>
        public bool MinimizeTheNumberOfWorksheets { get; set; }

        /// <summary>Kept as a plain property: there is one engine.</summary>
        public ConversionEngines ConversionEngine { get; set; }

        internal override void Save(Document document, string outputFileName) =>
            ExcelExport.Save(PdfText.Read(document), MinimizeTheNumberOfWorksheets, outputFileName);
    }

    public sealed class PptxSaveOptions : SaveOptions
    {
        internal override void Save(Document document, string outputFileName) =>
            SlidesExport.Save(PdfText.Read(document), outputFileName);
    }

    public sealed class EpubSaveOptions : SaveOptions
    {
        public enum RecognitionMode { PdfFlow, Flow }

        /// <summary>Flow joins the lines of a block into one paragraph; PdfFlow keeps the PDF's lines.</summary>
        public RecognitionMode ContentRecognitionMode { get; set; }

        internal override void Save(Document document, string outputFileName) =>
            EpubExport.Save(
                PdfText.Read(document),
                document.Info.Title,
                document.Info.Author,
                ContentRecognitionMode == RecognitionMode.Flow,
                outputFileName);
    }

    /// <summary>Groups a page's lines into the paragraphs the writers put out.</summary>
    internal static class TextLayout
    {
        /// <summary>
        /// With flow, a line joins the block above it when the space between them is under one
        /// line height (the larger font size of the two); otherwise every line is a block of its own.
        /// </summary>
        public static List<List<PdfLine>> Blocks(PdfPageText page, bool flow)
        {
            var blocks = new List<List<PdfLine>>();
            PdfLine previous = null;
            foreach (var line in page.Lines)
            {
                var joins = flow && previous != null
                    && previous.Bottom - line.Top < Math.Max(Math.Max(previous.FontSize, line.FontSize), 1);
                if (!joins)
                {
                    blocks.Add(new List<PdfLine>());
                }
                blocks[^1].Add(line);
                previous = line;
            }
            return blocks;
        }

        /// <summary>The block's lines as one paragraph of text, fit for XML.</summary>
        public static string Text(IEnumerable<PdfLine> block) => Clean(string.Join(" ", block.Select(line => line.Text)));

        /// <summary>Drops the characters XML cannot hold (control characters some fonts map glyphs to).</summary>
        public static string Clean(string text)
        {
            var builder = new StringBuilder(text.Length);
            for (int i = 0; i < text.Length; i++)
            {
                if (char.IsHighSurrogate(text[i]) && i + 1 < text.Length && char.IsLowSurrogate(text[i + 1]))
                {
                    builder.Append(text, i++, 2);
                }
                else if (XmlConvert.IsXmlChar(text[i]))
                {
                    builder.Append(text[i]);
                }
            }
            return builder.ToString();
        }

        /// <summary>The size to write a block's text in: its largest font size, or 12 points when none is known.</summary>
        public static double FontSize(IEnumerable<PdfLine> block)
        {
            var size = block.Max(line => line.FontSize);
            return size > 0 ? size : 12;
        }
    }
}
