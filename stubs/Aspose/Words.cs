// Stand-in for Aspose.Words: a .docx document saved as PDF. The document is read with
// DocumentFormat.OpenXml and its paragraphs and table rows are laid out as text on pages of the
// document's own page size, a new page starting when one is full or at a page break.
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using W = DocumentFormat.OpenXml.Wordprocessing;

namespace Aspose.Words
{
    public enum SaveFormat { Pdf }

    public sealed class Document
    {
        private const double BodySize = 11;
        private readonly string fileName;

        public Document(string fileName)
        {
            this.fileName = fileName;
        }

        public void Save(string fileName, SaveFormat format)
        {
            using var word = WordprocessingDocument.Open(this.fileName, false);
            var body = word.MainDocumentPart?.Document?.Body ?? throw new InvalidDataException("The Word document has no body.");
            using var writer = new TextPdfWriter();

            // Sizes in a docx are in twentieths of a point.
            var section = body.Elements<W.SectionProperties>().LastOrDefault();
            var pageSize = section?.GetFirstChild<W.PageSize>();
            if (pageSize?.Width?.Value > 0 && pageSize.Height?.Value > 0)
            {
                writer.PageWidth = pageSize.Width.Value / 20.0;
                writer.PageHeight = pageSize.Height.Value / 20.0;
            }
            // The left margin serves all four sides; one of a quarter of the page or more is
            // left at the default so the text keeps room.
            var margin = section?.GetFirstChild<W.PageMargin>();
            if (margin?.Left?.Value > 0 && margin.Left.Value / 20.0 < writer.PageWidth / 4)
            {
                writer.Margin = margin.Left.Value / 20.0;
            }

            foreach (var element in body.ChildElements)
            {
                Write(writer, element);
            }
            writer.Save(fileName);
        }

        private static void Write(TextPdfWriter writer, OpenXmlElement element)
        {
            switch (element)
            {
                case W.Paragraph paragraph:
                    WriteParagraph(writer, paragraph);
                    break;
                case W.Table table:
                    // Each row is a line of columns sharing the text width equally; a cell's
                    // paragraphs are its lines.
                    foreach (var row in table.Elements<W.TableRow>())
                    {
                        var cells = row.Elements<W.TableCell>()
                            .Select(cell => string.Join("\n", cell.Elements<W.Paragraph>().Select(paragraph => string.Concat(Parts(paragraph)).Replace("\f", "\n"))))
                            .ToList();
                        if (cells.Count > 0)
                        {
                            writer.WriteRow(cells, cells.Select(_ => writer.TextWidth / cells.Count).ToList(), BodySize);
                        }
                    }
                    break;
                case W.SectionProperties:
                    break;
                default:
                    // Content controls and custom XML wrap paragraphs and tables.
                    foreach (var child in element.ChildElements)
                    {
                        Write(writer, child);
                    }
                    break;
            }
        }

        private static void WriteParagraph(TextPdfWriter writer, W.Paragraph paragraph)
        {
            var properties = paragraph.ParagraphProperties;
            if (properties?.PageBreakBefore != null && properties.PageBreakBefore.Val?.Value != false)
            {
                writer.BreakPage();
            }

            // The style names the size of a title or heading; a size set on the runs wins
            // (in half points). Headings and paragraphs whose runs are all bold are bold.
            var style = properties?.ParagraphStyleId?.Val?.Value ?? "";
            var heading = style.StartsWith("Heading", StringComparison.OrdinalIgnoreCase) || style == "Title";
            var size = style == "Title" ? 26 : style == "Heading1" ? 18 : style == "Heading2" ? 15 : heading ? 13 : BodySize;
            var runs = paragraph.Descendants<W.Run>().Where(run => run.Elements<W.Text>().Any()).ToList();
            var runSizes = runs
                .Select(run => double.TryParse(run.RunProperties?.FontSize?.Val?.Value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var halfPoints) ? halfPoints / 2 : (double?)null)
                .OfType<double>()
                .ToList();
            if (runSizes.Count > 0)
            {
                size = runSizes.Max();
            }
            var bold = heading || (runs.Count > 0 && runs.All(run => run.RunProperties?.Bold != null && run.RunProperties.Bold.Val?.Value != false));
            var prefix = properties?.NumberingProperties != null ? "• " : "";

            // A page break inside the paragraph ends the page after the text before it.
            var pieces = string.Concat(Parts(paragraph)).Split('\f');
            for (int i = 0; i < pieces.Length; i++)
            {
                if (i > 0)
                {
                    writer.BreakPage();
                }
                if (i == 0 || pieces[i].Length > 0)
                {
                    writer.WriteParagraph((i == 0 ? prefix : "") + pieces[i], size, bold);
                }
            }
        }

        /// <summary>A paragraph's text in order: line breaks as "\n", tabs as "\t", page breaks as "\f".</summary>
        private static IEnumerable<string> Parts(W.Paragraph paragraph)
        {
            foreach (var element in paragraph.Descendants())
            {
                switch (element)
                {
                    case W.Text text:
                        yield return text.Text;
                        break;
                    case W.TabChar:
                        yield return "\t";
                        break;
                    case W.Break pageBreak when pageBreak.Type?.Value == W.BreakValues.Page:
                        yield return "\f";
                        break;
                    case W.Break:
                    case W.CarriageReturn:
                        yield return "\n";
                        break;
                }
            }
        }
    }

    /// <summary>Named by PDFOfficeBack's using aliases only.</summary>
    public sealed class Range
    {
    }
}
