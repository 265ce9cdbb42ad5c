using PdfSharp.Drawing;
using PdfSharp.Pdf;

namespace PDFOfficeBack.Tests;

/// <summary>Inputs the tests make themselves, in a folder of their own.</summary>
internal static class TestFiles
{
    public static string NewFolder()
    {
        var folder = Path.Combine(Path.GetTempPath(), "pdfofficeback-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        return folder;
    }

    /// <summary>A PDF with one page per entry, each page showing its lines of text from the top.</summary>
    public static string Pdf(string folder, params string[][] pages)
    {
        Aspose.Pdf.StubFonts.Ensure();
        var path = Path.Combine(folder, Guid.NewGuid().ToString("N") + ".pdf");
        using var document = new PdfDocument();
        var font = new XFont(Aspose.Pdf.StubFonts.DefaultFamily, 12);
        foreach (var lines in pages)
        {
            var page = document.AddPage();
            using var graphics = XGraphics.FromPdfPage(page);
            for (int i = 0; i < lines.Length; i++)
            {
                graphics.DrawString(lines[i], font, XBrushes.Black, 72, 72 + i * 20);
            }
        }
        document.Save(path);
        return path;
    }

    /// <summary>A PDF whose page n shows "Page n".</summary>
    public static string NumberedPdf(string folder, int pageCount) =>
        Pdf(folder, Enumerable.Range(1, pageCount).Select(n => new[] { $"Page {n}" }).ToArray());

    /// <summary>The text of every page, read back with PdfPig.</summary>
    public static List<string> PageTexts(string pdfPath)
    {
        using var document = UglyToad.PdfPig.PdfDocument.Open(pdfPath);
        return document.GetPages().Select(page => string.Join(" ", page.GetWords().Select(word => word.Text))).ToList();
    }
}
