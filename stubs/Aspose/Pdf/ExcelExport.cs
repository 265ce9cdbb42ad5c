// Part of the Aspose stand-in: writes a PDF's text as an Excel workbook, for ExcelSaveOptions,
// through the Cells stand-in's workbook. Each text line is a row; its words split into cells at
// wide gaps.
namespace Aspose.Pdf
{
    internal static class ExcelExport
    {
        public static void Save(List<PdfPageText> pages, bool oneWorksheet, string outputFileName)
        {
            var groups = oneWorksheet
                ? new List<(string Name, List<PdfPageText> Pages)> { ("Sheet1", pages) }
                : pages.Select((page, index) => ($"Page {index + 1}", new List<PdfPageText> { page })).ToList();
            using var workbook = new Aspose.Cells.Workbook();
            for (int index = 0; index < groups.Count; index++)
            {
                var (name, group) = groups[index];
                // A new workbook already holds one sheet, which takes the first group.
                var worksheet = index == 0 ? workbook.Worksheets[0] : workbook.Worksheets.Add(name);
                worksheet.Name = name;
                var rows = group.SelectMany(page => page.Lines).Select(Cells).ToList();
                for (int row = 0; row < rows.Count; row++)
                {
                    for (int column = 0; column < rows[row].Count; column++)
                    {
                        worksheet.Cells[row, column].PutValue(rows[row][column], false);
                    }
                }
            }
            workbook.Save(outputFileName, Aspose.Cells.SaveFormat.Xlsx);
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
            return cells.Select(cell => string.Join(" ", cell.Select(word => word.Text))).ToList();
        }
    }
}
