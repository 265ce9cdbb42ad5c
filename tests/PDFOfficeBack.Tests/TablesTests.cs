using System.Text.Json;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PDFOfficeBack;

namespace PDFOfficeBack.Tests;

public class TablesTests
{
    private static readonly string[] Title = { "Fruit", "Count" };

    [Fact]
    public void ExtractPdfTablesMergesATableContinuedOnTheNextPage()
    {
        var folder = TestFiles.NewFolder();
        var source = RuledPdf(folder,
            new[] { Title, new[] { "Green apple", "3" }, new[] { "Red\ncherry", "5" } },
            new[] { Title, new[] { "Plum", "7" } });
        var target = Path.Combine(folder, "tables.json");

        PdfCsvTables.WriteToJson(source, target, 1, -1);

        var table = Assert.Single(ReadTables(target));
        Assert.Equal(1, table.FirstPage);
        Assert.Equal(2, table.LastPage);
        Assert.Equal(
            new[] { Title, new[] { "Green apple", "3" }, new[] { "Red\ncherry", "5" }, new[] { "Plum", "7" } },
            table.Rows);
    }

    [Fact]
    public void ExtractPdfTablesKeepsATableWithAnotherTitleApart()
    {
        var folder = TestFiles.NewFolder();
        var source = RuledPdf(folder,
            new[] { Title, new[] { "Apple", "3" } },
            new[] { new[] { "Tree", "Count" }, new[] { "Oak", "2" } });
        var target = Path.Combine(folder, "tables.json");

        PdfCsvTables.WriteToJson(source, target, 1, 2);

        var tables = ReadTables(target);
        Assert.Equal(new[] { (1, 1), (2, 2) }, tables.Select(table => (table.FirstPage, table.LastPage)));
        Assert.Equal(new[] { "Tree", "Count" }, tables[1].Rows[0]);
    }

    [Fact]
    public void ExtractPdfTablesRefusesPagesOutsideTheDocument()
    {
        var folder = TestFiles.NewFolder();
        var source = TestFiles.NumberedPdf(folder, 2);
        var target = Path.Combine(folder, "tables.json");

        Assert.Throws<ArgumentOutOfRangeException>(() => PdfCsvTables.WriteToJson(source, target, 1, 3));
        Assert.False(File.Exists(target));
    }

    [Fact]
    public void WritePdfTablesWorkbookWritesOneSheetPerTable()
    {
        var folder = TestFiles.NewFolder();
        var source = Path.Combine(folder, "tables.json");
        File.WriteAllText(source, """
            [{"Name":"Fruit","Rows":[["Name","Count"],["Green apple","007"]]},
             {"Name":"Trees","Rows":[["Oak\nbig",""],["","2"]]}]
            """);
        var target = Path.Combine(folder, "tables.xlsx");

        PdfCsvTables.WriteWorkbook(source, target);

        using var package = SpreadsheetDocument.Open(target, false);
        var workbookPart = package.WorkbookPart;
        var sheets = workbookPart.Workbook.Sheets.Elements<Sheet>().ToList();
        Assert.Equal(new[] { "Fruit", "Trees" }, sheets.Select(sheet => sheet.Name.Value));
        var texts = sheets.Select(sheet => ((WorksheetPart)workbookPart.GetPartById(sheet.Id)).Worksheet
            .Descendants<Cell>().Select(cell => cell.CellReference.Value + "=" + cell.InnerText).ToList()).ToList();
        // "007" stays text, and empty strings leave no cell.
        Assert.Equal(new[] { "A1=Name", "B1=Count", "A2=Green apple", "B2=007" }, texts[0]);
        Assert.Equal(new[] { "A1=Oak\nbig", "B2=2" }, texts[1]);
        var widths = ((WorksheetPart)workbookPart.GetPartById(sheets[0].Id)).Worksheet.Descendants<Column>().Select(column => column.Width.Value).ToList();
        // Columns are fitted to their longest text.
        Assert.True(widths[0] >= "Green apple".Length && widths[0] > widths[1], string.Join(", ", widths));
    }

    [Fact]
    public void WritePdfTablesWorkbookRefusesAnEmptyTableList()
    {
        var folder = TestFiles.NewFolder();
        var source = Path.Combine(folder, "tables.json");
        File.WriteAllText(source, "[]");
        var target = Path.Combine(folder, "tables.xlsx");

        Assert.Throws<InvalidDataException>(() => PdfCsvTables.WriteWorkbook(source, target));
        Assert.False(File.Exists(target));
    }

    private sealed record JsonTable(int FirstPage, int LastPage, string[][] Rows);

    private static List<JsonTable> ReadTables(string path) =>
        JsonSerializer.Deserialize<List<JsonTable>>(File.ReadAllText(path));

    /// <summary>A PDF with one ruled table per page: rows of cells in a grid, a cell's lines one under another.</summary>
    private static string RuledPdf(string folder, params string[][][] pages)
    {
        Aspose.Pdf.StubFonts.Ensure();
        var path = Path.Combine(folder, Guid.NewGuid().ToString("N") + ".pdf");
        using var document = new PdfDocument();
        var font = new XFont(Aspose.Pdf.StubFonts.DefaultFamily, 10);
        const double left = 72, top = 72, width = 120, height = 30;
        foreach (var rows in pages)
        {
            using var graphics = XGraphics.FromPdfPage(document.AddPage());
            int columns = rows[0].Length;
            for (int row = 0; row <= rows.Length; row++)
            {
                graphics.DrawLine(XPens.Black, left, top + row * height, left + columns * width, top + row * height);
            }
            for (int column = 0; column <= columns; column++)
            {
                graphics.DrawLine(XPens.Black, left + column * width, top, left + column * width, top + rows.Length * height);
            }
            for (int row = 0; row < rows.Length; row++)
            {
                for (int column = 0; column < columns; column++)
                {
                    var lines = rows[row][column].Split('\n');
                    for (int line = 0; line < lines.Length; line++)
                    {
                        graphics.DrawString(lines[line], font, XBrushes.Black, left + column * width + 4, top + row * height + 12 + line * 12);
                    }
                }
            }
        }
        document.Save(path);
        return path;
    }
}
