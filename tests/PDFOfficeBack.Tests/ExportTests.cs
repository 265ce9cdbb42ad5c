/*
 * Runs Program's PDF exports on one four-page source PDF with pages 2 to 3 selected and reads each
 * result back to check that only those pages' text arrives, in order and split as the options ask.
 * The Open XML outputs must also pass OpenXmlValidator. xUnit makes a new instance for each test,
 * so each test works in its own folder.
 */
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Validation;
using S = DocumentFormat.OpenXml.Spreadsheet;
using W = DocumentFormat.OpenXml.Wordprocessing;

namespace PDFOfficeBack.Tests;

/// <summary>PDF to Word, Excel, PowerPoint, EPUB and HTML, each on pages 2 to 3 of a four-page PDF.</summary>
public class ExportTests
{
    private readonly string folder = TestFiles.NewFolder();

    // Page 2 has two lines close together (one block) and text that needs escaping; page 3 has a
    // line with a wide gap between its words.
    private string Source() => TestFiles.Pdf(
        folder,
        new[] { "First page" },
        new[] { "Second page", "Fish & <chips>" },
        new[] { "Third page", "Name             Total" },
        new[] { "Fourth page" });

    private string Target(string extension) => Path.Combine(folder, "out." + extension);

    /// <summary>
    /// With easy2edit true, a page's lines flow into one paragraph; with false, each line is its
    /// own paragraph. In both cases the wide gap in "Name             Total" becomes one space, and
    /// a paragraph with no text separates the pages.
    /// </summary>
    [Theory]
    [InlineData(true, new[] { "Second page Fish & <chips>", "", "Third page Name Total" })]
    [InlineData(false, new[] { "Second page", "Fish & <chips>", "", "Third page", "Name Total" })]
    public void PDFToDOCXWritesTheSelectedPagesInFlowOrLineParagraphs(bool easy2edit, string[] paragraphs)
    {
        var target = Target("docx");
        Program.PDFToDOCX(Source(), 2, 3, target, easy2edit);

        using var docx = WordprocessingDocument.Open(target, false);
        Assert.Empty(new OpenXmlValidator().Validate(docx));
        var body = docx.MainDocumentPart.Document.Body;
        Assert.Equal(paragraphs, body.Elements<W.Paragraph>().Select(paragraph => paragraph.InnerText));
        // Two selected pages need exactly one page break, with none before the first page or after
        // the last.
        Assert.Single(body.Descendants<W.Break>(), pageBreak => pageBreak.Type == W.BreakValues.Page);
    }

    /// <summary>
    /// Rows are joined by "/" and a row's cells by "|". The single space in "Second page" stays
    /// inside one cell, while the wide gap splits "Name" and "Total" into two cells. singleSheet
    /// false gives one sheet per page.
    /// </summary>
    [Theory]
    [InlineData(true, new[] { "Second page/Fish & <chips>/Third page/Name|Total" })]
    [InlineData(false, new[] { "Second page/Fish & <chips>", "Third page/Name|Total" })]
    public void PDFtoXLSXPutsLinesInRowsOnOneSheetOrASheetPerPage(bool singleSheet, string[] sheets)
    {
        var target = Target("xlsx");
        Program.PDFtoXLSX(Source(), 2, 3, target, singleSheet);

        using var xlsx = SpreadsheetDocument.Open(target, false);
        Assert.Empty(new OpenXmlValidator().Validate(xlsx));
        var workbook = xlsx.WorkbookPart;
        Assert.Equal(sheets, workbook.Workbook.Sheets.Elements<S.Sheet>().Select(sheet =>
            string.Join("/", ((WorksheetPart)workbook.GetPartById(sheet.Id)).Worksheet.Descendants<S.Row>()
                .Select(row => string.Join("|", row.Elements<S.Cell>().Select(cell => cell.InnerText))))));
    }

    [Fact]
    public void PDFToPPTXWritesASlidePerSelectedPage()
    {
        var target = Target("pptx");
        Program.PDFToPPTX(Source(), 2, 3, target);

        using var pptx = PresentationDocument.Open(target, false);
        Assert.Empty(new OpenXmlValidator().Validate(pptx));
        var presentation = pptx.PresentationPart;
        // Slides are read in SlideIdList order, and each line of a page must be its own drawing
        // paragraph.
        var slides = presentation.Presentation.SlideIdList.Elements<DocumentFormat.OpenXml.Presentation.SlideId>()
            .Select(id => ((SlidePart)presentation.GetPartById(id.RelationshipId)).Slide
                .Descendants<DocumentFormat.OpenXml.Drawing.Paragraph>().Select(paragraph => paragraph.InnerText));
        Assert.Equal(new[] { new[] { "Second page", "Fish & <chips>" }, new[] { "Third page", "Name Total" } }, slides);
    }

    [Fact]
    public void PDFToEPubWritesAValidBookWithAPagePerSelectedPage()
    {
        var target = Target("epub");
        Program.PDFToEPub(Source(), 2, 3, target);

        // A book this small goes through PDFToEPub's second save of the same document.
        Assert.True(new FileInfo(target).Length < 10240);
        // A zip local file header has 30 fixed bytes before the entry name. With the mimetype
        // entry first, stored and without an extra field, bytes 30 to 57 are "mimetype" followed
        // directly by its 20-byte content. Offset 8 holds the compression method, where 0 means
        // stored.
        var start = File.ReadAllBytes(target).Take(58).ToArray();
        Assert.Equal("mimetypeapplication/epub+zip", Encoding.ASCII.GetString(start, 30, 28));
        Assert.Equal(0, BitConverter.ToInt16(start, 8));

        var book = VersOne.Epub.EpubReader.ReadBook(target);
        Assert.Equal("title", book.Title);
        Assert.Equal("author", book.Author);
        Assert.Equal(2, book.Navigation.Count);
        Assert.Equal(
            new[] { "Second page Fish & <chips>", "Third page Name Total" },
            book.ReadingOrder.Select(page => Text(page.Content)));
    }

    [Fact]
    public void PDFToHtmlWritesTheSelectedPagesText()
    {
        var target = Target("html");
        Program.PDFToHtml(Source(), 2, 3, target);

        var html = File.ReadAllText(target);
        // If "Fish & <chips>" were written unescaped, Text would strip "<chips>" as a tag and this
        // comparison would fail.
        Assert.Equal(2, Regex.Matches(html, "class=\"page\"").Count);
        Assert.Equal("Second page Fish & <chips> Third page Name Total", Text(html));
    }

    /// <summary>The text of an HTML document, its elements' text joined by single spaces.</summary>
    private static string Text(string html) =>
        WebUtility.HtmlDecode(Regex.Replace(Regex.Replace(html[html.IndexOf("<body")..], "<[^>]*>", " "), @"\s+", " ")).Trim();
}
