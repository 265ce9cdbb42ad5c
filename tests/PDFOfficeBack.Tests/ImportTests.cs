/*
 * Builds small Word, PowerPoint, Excel, EPUB, XPS and PDF inputs in code, runs Program's
 * conversions on them and reads the results back with PdfPig, TestFiles.PageTexts or the XPS
 * package's XML. ConvertXpsDocument and WriteXpsConversionPageCount are private in Program, so
 * they are reached by reflection through Call, which rethrows the inner exception so that
 * Assert.Throws sees its real type. The helpers at the end build the inputs: XpsFile writes a
 * minimal XPS package, Entry writes one zip entry, and TextShape, Cell and AddSheet build slide
 * shapes, worksheet cells and sheets.
 */
using System.IO.Compression;
using System.Reflection;
using System.Text;
using System.Xml.Linq;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using PdfSharp.Pdf;
using A = DocumentFormat.OpenXml.Drawing;
using P = DocumentFormat.OpenXml.Presentation;
using S = DocumentFormat.OpenXml.Spreadsheet;
using W = DocumentFormat.OpenXml.Wordprocessing;

namespace PDFOfficeBack.Tests;

/// <summary>Word, PowerPoint, Excel, EPUB and XPS to PDF, PDF to XPS and the XPS page count.</summary>
public class ImportTests
{
    /// <summary>
    /// The converter's fdoc and fpage XML, and the XML that XpsFile writes, use this as the default
    /// namespace, so every element lookup must be qualified with it.
    /// </summary>
    private static readonly XNamespace Xps = "http://schemas.microsoft.com/xps/2005/06";

    [Fact]
    public void DocxToPDFLaysParagraphsOutAndStartsANewPageWhenOneIsFull()
    {
        var folder = TestFiles.NewFolder();
        var source = Path.Combine(folder, "in.docx");
        // A long paragraph first, to be wrapped within the margins, then enough short ones to fill a page.
        var lines = Enumerable.Range(1, 60).Select(n => $"Line {n}").Prepend(string.Join(" ", Enumerable.Repeat("wrapped", 80))).ToList();
        using (var word = WordprocessingDocument.Create(source, WordprocessingDocumentType.Document))
        {
            word.AddMainDocumentPart().Document = new W.Document(new W.Body(
                lines.Select(line => new W.Paragraph(new W.Run(new W.Text(line))))));
        }
        var target = Path.Combine(folder, "out.pdf");

        Program.DocxToPDF(source, target);

        var pages = TestFiles.PageTexts(target);
        Assert.Equal(2, pages.Count);
        // Joining the page texts must give back every paragraph in order, so no words are lost or
        // repeated by wrapping or by the page change.
        Assert.Equal(string.Join(" ", lines), string.Join(" ", pages));
        using var pdf = UglyToad.PdfPig.PdfDocument.Open(target);
        // Every word on page 1 must end between 56 and 539 points, which is inside 56-point
        // margins on a 595-point-wide page.
        Assert.All(pdf.GetPage(1).GetWords(), word => Assert.InRange(word.BoundingBox.Right, 56, 595 - 56));
    }

    [Fact]
    public void PPTXToPDFGivesAPageOfTheSlideSizePerSlideWithItsText()
    {
        var folder = TestFiles.NewFolder();
        var source = Path.Combine(folder, "in.pptx");
        using (var pptx = PresentationDocument.Create(source, PresentationDocumentType.Presentation))
        {
            var part = pptx.AddPresentationPart();
            var ids = new P.SlideIdList();
            // Slide sizes are in EMUs (914400 per inch, 12700 per point). 9144000 × 5143500 EMUs
            // is 720 × 405 points, which the page-size assertion below expects.
            part.Presentation = new P.Presentation(ids, new P.SlideSize { Cx = 9144000, Cy = 5143500 });
            // The first slide's shape has its own box one inch from the left; the second's is a
            // title placeholder that takes its box, two inches from the left, from the layout.
            var box = new P.ShapeProperties(new A.Transform2D(new A.Offset { X = 914400, Y = 914400 }, new A.Extents { Cx = 5486400, Cy = 914400 }));
            // The slide and its layout both carry a Title placeholder, and that shared type is
            // what ties the second slide's shape to the layout's box. The layout gets a clone
            // because an element can belong to only one tree.
            var title = new P.PlaceholderShape { Type = P.PlaceholderValues.Title };
            var layout = new P.SlideLayout(new P.CommonSlideData(new P.ShapeTree(TextShape(
                (P.PlaceholderShape)title.CloneNode(true), new P.ShapeProperties(new A.Transform2D(new A.Offset { X = 1828800, Y = 457200 }, new A.Extents { Cx = 5486400, Cy = 914400 })), ""))));
            // The second shape has empty ShapeProperties, so its position can only come from the
            // layout.
            foreach (var shape in new[] { TextShape(null, box, "Quarterly results"), TextShape(title, new P.ShapeProperties(), "Next steps") })
            {
                var slide = part.AddNewPart<SlidePart>();
                slide.AddNewPart<SlideLayoutPart>().SlideLayout = (P.SlideLayout)layout.CloneNode(true);
                slide.Slide = new P.Slide(new P.CommonSlideData(new P.ShapeTree(shape)));
                // Slide ids start at 256, the lowest value PresentationML allows, so the two
                // slides get 256 and 257.
                ids.Append(new P.SlideId { Id = (uint)(256 + ids.Count()), RelationshipId = part.GetIdOfPart(slide) });
            }
        }
        var target = Path.Combine(folder, "out.pdf");

        Program.PPTXToPDF(source, target);

        Assert.Equal(new[] { "Quarterly results", "Next steps" }, TestFiles.PageTexts(target));
        using var pdf = UglyToad.PdfPig.PdfDocument.Open(target);
        var page = pdf.GetPage(1);
        Assert.Equal((720, 405), (Math.Round(page.Width), Math.Round(page.Height)));
        // Text starts 0.1 inch inside its shape's box.
        Assert.Equal(79.2, page.GetWords().First().BoundingBox.Left, 0);
        Assert.Equal(151.2, pdf.GetPage(2).GetWords().First().BoundingBox.Left, 0);
    }

    [Fact]
    public void XLSXToPDFPrintsEachWorksheetsCellsAsRowsOnItsOwnPages()
    {
        var folder = TestFiles.NewFolder();
        var source = Path.Combine(folder, "in.xlsx");
        using (var xlsx = SpreadsheetDocument.Create(source, SpreadsheetDocumentType.Workbook))
        {
            var book = xlsx.AddWorkbookPart();
            var sheets = new S.Sheets();
            book.Workbook = new S.Workbook(sheets);
            book.AddNewPart<SharedStringTablePart>().SharedStringTable = new S.SharedStringTable(
                new S.SharedStringItem(new S.Text("Name")), new S.SharedStringItem(new S.Text("Amount")));
            // Style 1 shows a number as a date (built-in format 14).
            book.AddNewPart<WorkbookStylesPart>().Stylesheet = new S.Stylesheet(new S.CellFormats(new S.CellFormat(), new S.CellFormat { NumberFormatId = 14 }));
            // The first row holds indexes 0 and 1 into the shared string table. The second row has
            // an inline string and a plain number with no data type. The third row's serial number
            // uses style 1, so it must print as a date and not as the raw number.
            var rows = new[]
            {
                new S.Row(Cell("A1", "0", S.CellValues.SharedString), Cell("B1", "1", S.CellValues.SharedString)) { RowIndex = 1 },
                new S.Row(Cell("A2", "Apples", S.CellValues.InlineString), Cell("B2", "12", null)) { RowIndex = 2 },
                new S.Row(Cell("A3", "Picked", S.CellValues.InlineString), Cell("B3", "45292", null, 1)) { RowIndex = 3 },
            };
            AddSheet(book, sheets, "Fruit", rows);
            // The second sheet's only cell is C5. Its page must hold just that text, so the empty
            // rows and columns before it add nothing, and each sheet starts its own page.
            AddSheet(book, sheets, "Notes", new S.Row(Cell("C5", "Second sheet", S.CellValues.InlineString)) { RowIndex = 5 });
        }
        var target = Path.Combine(folder, "out.pdf");

        Program.XLSXToPDF(source, target);

        Assert.Equal(new[] { "Name Amount Apples 12 Picked 2024-01-01", "Second sheet" }, TestFiles.PageTexts(target));
    }

    [Fact]
    public void EPubToPDFGivesTheChaptersOfTheRangeAsText()
    {
        var folder = TestFiles.NewFolder();
        var source = Path.Combine(folder, "in.epub");
        var chapters = new[] { "One", "Two", "Three" };
        using (var zip = ZipFile.Open(source, ZipArchiveMode.Create))
        {
            // The mimetype entry comes first and is stored uncompressed, as EPUB requires.
            Entry(zip, "mimetype", "application/epub+zip", CompressionLevel.NoCompression);
            Entry(zip, "META-INF/container.xml", "<?xml version=\"1.0\"?><container version=\"1.0\" xmlns=\"urn:oasis:names:tc:opendocument:xmlns:container\"><rootfiles><rootfile full-path=\"content.opf\" media-type=\"application/oebps-package+xml\"/></rootfiles></container>");
            Entry(zip, "content.opf", "<?xml version=\"1.0\"?><package xmlns=\"http://www.idpf.org/2007/opf\" version=\"3.0\" unique-identifier=\"id\"><metadata xmlns:dc=\"http://purl.org/dc/elements/1.1/\"><dc:identifier id=\"id\">test</dc:identifier><dc:title>Book</dc:title><dc:language>en</dc:language></metadata><manifest>"
                + "<item id=\"nav\" href=\"nav.xhtml\" media-type=\"application/xhtml+xml\" properties=\"nav\"/>"
                + string.Concat(chapters.Select(name => $"<item id=\"c{name}\" href=\"{name}.xhtml\" media-type=\"application/xhtml+xml\"/>"))
                + "</manifest><spine>" + string.Concat(chapters.Select(name => $"<itemref idref=\"c{name}\"/>")) + "</spine></package>");
            // The navigation lists only chapter One, while the spine lists all three chapters.
            Entry(zip, "nav.xhtml", "<html xmlns=\"http://www.w3.org/1999/xhtml\" xmlns:epub=\"http://www.idpf.org/2007/ops\"><body><nav epub:type=\"toc\"><ol><li><a href=\"One.xhtml\">One</a></li></ol></nav></body></html>");
            foreach (var name in chapters)
            {
                // Each chapter has a head title and a style block that must not reach the PDF, a
                // non-breaking space, a bold run and a list item.
                Entry(zip, name + ".xhtml", $"<?xml version=\"1.0\"?><!DOCTYPE html><html xmlns=\"http://www.w3.org/1999/xhtml\"><head><title>Head {name}</title><style>p {{ }}</style></head>"
                    + $"<body><h1>Chapter {name}</h1><p>First&#160;line of <b>{name}</b>.</p><ul><li>Item</li></ul></body></html>");
            }
        }
        var target = Path.Combine(folder, "out.pdf");

        // A range of 2 to 2 selects only the second spine item. The expected text shows that the
        // range follows the spine and not the navigation, that the non-breaking space comes out as
        // a plain space and that the list item is prefixed with "• ".
        Program.EPubToPDF(source, target, 2, 2);

        Assert.Equal(new[] { "Chapter Two First line of Two. • Item" }, TestFiles.PageTexts(target));
    }

    [Fact]
    public void PDFToXPSWritesAFixedPagePerPageOfTheRangeWithItsTextAsGlyphs()
    {
        var folder = TestFiles.NewFolder();
        var source = TestFiles.NumberedPdf(folder, 3);
        var target = Path.Combine(folder, "out.xps");

        // The source is a PDF, pages 2 to 3 are converted, and null leaves invisible text at its
        // default.
        ConvertXpsDocument(source, target, true, 2, 3, null);

        using var zip = ZipFile.OpenRead(target);
        var pages = XDocument.Load(zip.GetEntry("Documents/1/FixedDocument.fdoc").Open()).Root.Elements(Xps + "PageContent").ToList();
        Assert.Equal(2, pages.Count);
        // PageContent sources are absolute part names, so the leading slash is trimmed to get the
        // zip entry name.
        var page = XDocument.Load(zip.GetEntry(pages[0].Attribute("Source").Value.TrimStart('/')).Open()).Root;
        // The 595 points wide page becomes 793.3 in 1/96 inch; the text drawn 72 points from the left starts at 96.
        Assert.Equal(793.3, (double)page.Attribute("Width"), 1);
        var glyphs = page.Elements(Xps + "Glyphs").ToList();
        // Each word becomes its own Glyphs element.
        Assert.Equal(new[] { "Page", "2" }, glyphs.Select(element => (string)element.Attribute("UnicodeString")));
        Assert.Equal(96, (double)glyphs[0].Attribute("OriginX"), 1);
        // The font a Glyphs element names must be stored in the package.
        Assert.NotNull(zip.GetEntry(glyphs[0].Attribute("FontUri").Value.TrimStart('/')));
    }

    [Fact]
    public void XPSToPDFGivesAPagePerFixedPageOfTheRangeWithTheGlyphsAtTheirOrigins()
    {
        var folder = TestFiles.NewFolder();
        var source = XpsFile(folder, "Page 1", "Page 2", "Page 3");
        var target = Path.Combine(folder, "out.pdf");

        // An end of -1 runs to the last page.
        ConvertXpsDocument(source, target, false, 2, -1, null);

        // Pages 2 and 3 of the three-page source are converted.
        Assert.Equal(new[] { "Page 2", "Page 3" }, TestFiles.PageTexts(target));
        using var pdf = UglyToad.PdfPig.PdfDocument.Open(target);
        var page = pdf.GetPage(1);
        // The fixed pages are 816 × 1056 in 1/96 inch, which times 72/96 is 612 × 792 points.
        Assert.Equal((612, 792), (Math.Round(page.Width), Math.Round(page.Height)));
        // The canvas moves the glyphs one inch right; their origin is one inch down.
        var letter = page.Letters.First();
        // The glyph origin (0, 96) moved by the canvas offset of 96 is (96, 96), or 72 points
        // right and 72 down from the top. PDF counts y from the bottom, so 792 − 72 = 720.
        Assert.Equal((72, 720), (Math.Round(letter.StartBaseLine.X), Math.Round(letter.StartBaseLine.Y)));
    }

    [Fact]
    public void ConvertXpsDocumentRejectsARangeBeyondTheLastPage()
    {
        var folder = TestFiles.NewFolder();
        var target = Path.Combine(folder, "out.xps");

        // An end of 4 on a three-page source must throw before any output is written.
        var error = Assert.Throws<ArgumentOutOfRangeException>(() => ConvertXpsDocument(TestFiles.NumberedPdf(folder, 3), target, true, 2, 4, null));

        Assert.StartsWith("Select pages within 1–3.", error.Message);
        // A rejected range must leave no partial output file.
        Assert.False(File.Exists(target));
    }

    [Theory]
    [InlineData(true, true)]
    [InlineData(false, false)]
    [InlineData(null, false)]
    public void PDFToXPSWritesInvisibleTextOnlyWhenAskedTo(bool? preserveTransparentText, bool written)
    {
        var folder = TestFiles.NewFolder();
        var source = Path.Combine(folder, "ocr.pdf");
        using (var document = new PdfDocument())
        {
            var page = document.AddPage();
            var font = new PdfDictionary(document);
            font.Elements["/Type"] = new PdfName("/Font");
            font.Elements["/Subtype"] = new PdfName("/Type1");
            font.Elements["/BaseFont"] = new PdfName("/Helvetica");
            var fonts = new PdfDictionary(document);
            fonts.Elements["/F1"] = font;
            page.Resources.Elements["/Font"] = fonts;
            // The second text object sets rendering mode 3 (Tr), which the PDF standard defines as
            // neither filled nor stroked, so "Hidden" is present in the content but invisible.
            page.Contents.AppendContent().CreateStream(Encoding.ASCII.GetBytes("BT /F1 12 Tf 72 700 Td (Seen) Tj ET BT /F1 12 Tf 3 Tr 72 650 Td (Hidden) Tj ET"));
            document.Save(source);
        }
        var target = Path.Combine(folder, "out.xps");

        ConvertXpsDocument(source, target, true, 1, -1, preserveTransparentText);

        using var zip = ZipFile.OpenRead(target);
        var glyphs = XDocument.Load(zip.GetEntry("Documents/1/Pages/1.fpage").Open()).Root.Elements(Xps + "Glyphs").ToList();
        // Only true writes the invisible word; null behaves like false.
        Assert.Equal(written ? new[] { "Seen", "Hidden" } : new[] { "Seen" }, glyphs.Select(element => (string)element.Attribute("UnicodeString")));
        // When "Hidden" is written, its fill has zero alpha. When only "Seen" is present, Skip(1)
        // leaves nothing and this check passes trivially.
        Assert.All(glyphs.Skip(1), hidden => Assert.Equal("#00000000", (string)hidden.Attribute("Fill")));
    }

    [Fact]
    public void WriteXpsConversionPageCountCountsXpsPagesAndPdfPagesByTheExtension()
    {
        var folder = TestFiles.NewFolder();
        var xps = XpsFile(folder, "One", "Two", "Three");
        // The two-page PDF is renamed to an upper-case ".PDF" extension, so it is counted as a PDF
        // only if the extension is matched without regard to case.
        var pdf = Path.ChangeExtension(TestFiles.NumberedPdf(folder, 2), ".PDF");
        File.Move(Path.ChangeExtension(pdf, ".pdf"), pdf);
        var output = new StringWriter();
        var console = Console.Out;
        // Console output is captured while the counts are printed. The finally block restores the
        // console even if a call throws.
        Console.SetOut(output);
        try
        {
            Call("WriteXpsConversionPageCount", xps);
            Call("WriteXpsConversionPageCount", pdf);
        }
        finally
        {
            Console.SetOut(console);
        }

        // Each file prints one count; empty entries and surrounding whitespace are dropped so that
        // "\r\n" line endings also match.
        Assert.Equal(new[] { "3", "2" }, output.ToString().Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
    }

    /// <summary>
    /// The arguments are passed in the order of Program's private parameters. A null
    /// preserveTransparentText reaches the bool? parameter unchanged.
    /// </summary>
    private static void ConvertXpsDocument(string source, string target, bool sourceIsPdf, int start, int end, bool? preserveTransparentText) =>
        Call("ConvertXpsDocument", source, target, sourceIsPdf, start, end, preserveTransparentText);

    /// <summary>Calls one of Program's private static methods, throwing what it throws.</summary>
    private static void Call(string name, params object[] arguments)
    {
        try
        {
            // Invoke wraps anything the method throws in a TargetInvocationException, which is
            // unwrapped below.
            typeof(Program).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, arguments);
        }
        catch (TargetInvocationException exception)
        {
            throw exception.InnerException;
        }
    }

    /// <summary>
    /// An XPS file with one Letter-size FixedPage per text, the text as Glyphs at one inch down
    /// inside a Canvas moved one inch right; the parts refer to each other by relative names.
    /// </summary>
    private static string XpsFile(string folder, params string[] pageTexts)
    {
        // A random file name lets several XPS files share one folder.
        var path = Path.Combine(folder, Guid.NewGuid().ToString("N") + ".xps");
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        // Only the root relationship uses an absolute name. The sequence and document refer by
        // relative names resolved against their own folder, so page 1 ends up at
        // Doc/Pages/1.fpage.
        Entry(zip, "_rels/.rels", "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\"><Relationship Id=\"R1\" Type=\"http://schemas.microsoft.com/xps/2005/06/fixedrepresentation\" Target=\"/Seq.fdseq\"/></Relationships>");
        Entry(zip, "Seq.fdseq", $"<FixedDocumentSequence xmlns=\"{Xps}\"><DocumentReference Source=\"Doc/Doc.fdoc\"/></FixedDocumentSequence>");
        Entry(zip, "Doc/Doc.fdoc", $"<FixedDocument xmlns=\"{Xps}\">" + string.Concat(pageTexts.Select((_, i) => $"<PageContent Source=\"Pages/{i + 1}.fpage\"/>")) + "</FixedDocument>");
        for (int i = 0; i < pageTexts.Length; i++)
        {
            Entry(zip, $"Doc/Pages/{i + 1}.fpage", $"<FixedPage xmlns=\"{Xps}\" Width=\"816\" Height=\"1056\" xml:lang=\"en\"><Canvas RenderTransform=\"1,0,0,1,96,0\">"
                + $"<Glyphs Fill=\"#FF000000\" FontUri=\"/font.ttf\" FontRenderingEmSize=\"16\" OriginX=\"0\" OriginY=\"96\" UnicodeString=\"{pageTexts[i]}\"/></Canvas></FixedPage>");
        }
        return path;
    }

    private static void Entry(ZipArchive zip, string name, string text, CompressionLevel level = CompressionLevel.Optimal)
    {
        // In Create mode a ZipArchive lets only one entry be open for writing at a time. Disposing
        // the writer flushes and closes the entry before the next one is created.
        using var writer = new StreamWriter(zip.CreateEntry(name, level).Open());
        writer.Write(text);
    }

    /// <summary>
    /// A null placeholder leaves the application properties empty. The run's FontSize of 2400 is in
    /// hundredths of a point, so the text is 24 pt.
    /// </summary>
    private static P.Shape TextShape(P.PlaceholderShape placeholder, P.ShapeProperties properties, string text) =>
        new(new P.NonVisualShapeProperties(new P.NonVisualDrawingProperties { Id = 2, Name = "Text" }, new P.NonVisualShapeDrawingProperties(), placeholder == null ? new P.ApplicationNonVisualDrawingProperties() : new P.ApplicationNonVisualDrawingProperties(placeholder)),
            properties,
            new P.TextBody(new A.BodyProperties(), new A.Paragraph(new A.Run(new A.RunProperties { FontSize = 2400 }, new A.Text(text)))));

    private static S.Cell Cell(string reference, string value, S.CellValues? type, uint style = 0)
    {
        var cell = new S.Cell { CellReference = reference, StyleIndex = style };
        // An inline string needs both the InlineString data type and an InlineString child. Any
        // other cell keeps its text in CellValue, and a null type leaves the data type unset so
        // the value reads as a number.
        if (type == S.CellValues.InlineString)
        {
            cell.DataType = type;
            cell.InlineString = new S.InlineString(new S.Text(value));
        }
        else
        {
            cell.DataType = type.HasValue ? new EnumValue<S.CellValues>(type.Value) : null;
            cell.CellValue = new S.CellValue(value);
        }
        return cell;
    }

    private static void AddSheet(WorkbookPart book, S.Sheets sheets, string name, params S.Row[] rows)
    {
        var part = book.AddNewPart<WorksheetPart>();
        part.Worksheet = new S.Worksheet(new S.SheetData(rows));
        // SheetId counts from 1 in the order sheets are added. Id is the relationship id that ties
        // the Sheet entry to its worksheet part.
        sheets.Append(new S.Sheet { Name = name, SheetId = (uint)sheets.Count() + 1, Id = book.GetIdOfPart(part) });
    }
}
