// Part of the Aspose stand-in: writes a PDF's text as an Excel workbook (DocumentFormat.OpenXml),
// for ExcelSaveOptions. Each text line is a row; its words split into cells at wide gaps.
using DocumentFormat.OpenXml.Packaging;
using S = DocumentFormat.OpenXml.Spreadsheet;

namespace Aspose.Pdf
{
    internal static class ExcelExport
    {
        public static void Save(List<PdfPageText> pages, bool oneWorksheet, string outputFileName)
        {
            using var package = SpreadsheetDocument.Create(outputFileName, DocumentFormat.OpenXml.SpreadsheetDocumentType.Workbook);
            var workbookPart = package.AddWorkbookPart();
            var sheets = new S.Sheets();
            workbookPart.Workbook = new S.Workbook(sheets);

            var groups = oneWorksheet
                ? new List<(string Name, List<PdfPageText> Pages)> { ("Sheet1", pages) }
                : pages.Select((page, index) => ($"Page {index + 1}", new List<PdfPageText> { page })).ToList();
            uint sheetId = 1;
            foreach (var (name, group) in groups)
            {
                var rows = group.SelectMany(page => page.Lines).Select(Cells).ToList();
                var worksheetPart = workbookPart.AddNewPart<WorksheetPart>();
                worksheetPart.Worksheet = new S.Worksheet(new S.SheetData(rows.Select((cells, index) => Row(index + 1, cells))));
                sheets.Append(new S.Sheet { Name = name, SheetId = sheetId++, Id = workbookPart.GetIdOfPart(worksheetPart) });
            }
        }

        /// <summary>
        /// The line's words, split where the gap between two words is wider than the font size
        /// (about three spaces); the words between such gaps share a cell.
        /// </summary>
        internal static List<string> Cells(PdfLine line)
        {
            var cells = new List<List<PdfWord>> { new() { line.Words[0] } };
            for (int i = 1; i < line.Words.Count; i++)
            {
                var previous = line.Words[i - 1];
                var word = line.Words[i];
                if (word.Left - previous.Right > Math.Max(Math.Max(previous.FontSize, word.FontSize), 1))
                {
                    cells.Add(new List<PdfWord>());
                }
                cells[^1].Add(word);
            }
            return cells.Select(cell => TextLayout.Clean(string.Join(" ", cell.Select(word => word.Text)))).ToList();
        }

        private static S.Row Row(int number, List<string> cells) =>
            new S.Row(cells.Select((text, column) => new S.Cell
            {
                CellReference = ColumnName(column) + number,
                DataType = S.CellValues.InlineString,
                InlineString = new S.InlineString(new S.Text(text)),
            }))
            { RowIndex = (uint)number };

        /// <summary>A, B, ..., Z, AA, AB, ... for columns counted from 0.</summary>
        private static string ColumnName(int column)
        {
            var name = "";
            for (column++; column > 0; column = (column - 1) / 26)
            {
                name = (char)('A' + (column - 1) % 26) + name;
            }
            return name;
        }
    }
}
