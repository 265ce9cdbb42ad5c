// Part of the Aspose.Cells stand-in: a workbook loaded from an .xlsx file (DocumentFormat.OpenXml)
// and saved as PDF, each worksheet's used cells printed as rows of text in columns.
using System.Globalization;
using DocumentFormat.OpenXml.Packaging;
using S = DocumentFormat.OpenXml.Spreadsheet;

namespace Aspose.Cells
{
    public sealed partial class Workbook
    {
        private const double PdfTextSize = 10;

        /// <summary>Loads every worksheet of an .xlsx file, in the workbook's order, with the text its cells show.</summary>
        public Workbook(string fileName)
        {
            using var xlsx = SpreadsheetDocument.Open(fileName, false);
            var part = xlsx.WorkbookPart ?? throw new InvalidDataException("The file holds no workbook.");
            var shared = part.SharedStringTablePart?.SharedStringTable?.Elements<S.SharedStringItem>().Select(ItemText).ToList() ?? new List<string>();
            var dateStyles = DateStyles(part);

            foreach (var sheet in part.Workbook?.Sheets?.Elements<S.Sheet>() ?? Enumerable.Empty<S.Sheet>())
            {
                var worksheet = Worksheets.Add(sheet.Name?.Value ?? $"Sheet{Worksheets.Count + 1}");
                // Chart sheets have no cells.
                if (sheet.Id?.Value == null || part.GetPartById(sheet.Id.Value) is not WorksheetPart sheetPart)
                {
                    continue;
                }

                // Rows and cells without a reference follow the one before them.
                var row = -1;
                foreach (var sheetRow in sheetPart.Worksheet?.GetFirstChild<S.SheetData>()?.Elements<S.Row>() ?? Enumerable.Empty<S.Row>())
                {
                    row = sheetRow.RowIndex?.Value > 0 ? (int)sheetRow.RowIndex.Value - 1 : row + 1;
                    var column = -1;
                    foreach (var cell in sheetRow.Elements<S.Cell>())
                    {
                        column = ColumnIndex(cell.CellReference?.Value) ?? column + 1;
                        var text = CellText(cell, shared, dateStyles);
                        if (text.Length > 0)
                        {
                            worksheet.Cells[row, column].PutValue(text, false);
                        }
                    }
                }
            }
        }

        private void SavePdf(string fileName)
        {
            using var writer = new TextPdfWriter();
            for (int index = 0; index < Worksheets.Count; index++)
            {
                var cells = Worksheets[index].Cells.Items.Where(item => item.Value.StringValue.Length > 0).ToList();
                if (cells.Count == 0)
                {
                    continue;
                }

                // The used range runs from the first to the last row and column with text; each
                // column is as wide as its widest text, at most 200 points, and all columns shrink
                // together when they are wider than the page.
                var firstRow = cells.Min(item => item.Key.Row);
                var lastRow = cells.Max(item => item.Key.Row);
                var firstColumn = cells.Min(item => item.Key.Column);
                var lastColumn = cells.Max(item => item.Key.Column);
                var widths = Enumerable.Range(firstColumn, lastColumn - firstColumn + 1)
                    .Select(column => cells.Where(item => item.Key.Column == column)
                        .Select(item => Math.Min(writer.MeasureWidth(item.Value.StringValue, PdfTextSize, false) + 8, 200))
                        .DefaultIfEmpty(0)
                        .Max())
                    .Select(width => Math.Max(width, 24))
                    .ToList();
                var scale = Math.Min(1, writer.TextWidth / widths.Sum());
                widths = widths.Select(width => width * scale).ToList();

                writer.BreakPage();
                var byPosition = cells.ToDictionary(item => item.Key, item => item.Value.StringValue);
                for (int row = firstRow; row <= lastRow; row++)
                {
                    var texts = Enumerable.Range(firstColumn, widths.Count)
                        .Select(column => byPosition.TryGetValue((row, column), out var text) ? text : "")
                        .ToList();
                    writer.WriteRow(texts, widths, PdfTextSize);
                }
            }
            writer.Save(fileName);
        }

        /// <summary>"A1" gives column 0, "AB7" column 27; no reference gives null.</summary>
        private static int? ColumnIndex(string reference)
        {
            var letters = new string((reference ?? "").TakeWhile(char.IsLetter).ToArray());
            if (letters.Length == 0)
            {
                return null;
            }
            return letters.ToUpperInvariant().Aggregate(0, (index, letter) => index * 26 + letter - 'A' + 1) - 1;
        }

        private static string ItemText(S.SharedStringItem item) =>
            string.Concat(item.Descendants<S.Text>().Where(text => text.Parent is not S.PhoneticRun).Select(text => text.Text));

        private static string CellText(S.Cell cell, List<string> shared, HashSet<uint> dateStyles)
        {
            var value = cell.CellValue?.Text ?? "";
            var type = cell.DataType?.Value;
            if (type == S.CellValues.SharedString)
            {
                return int.TryParse(value, out var index) && index >= 0 && index < shared.Count ? shared[index] : "";
            }
            if (type == S.CellValues.InlineString)
            {
                return cell.InlineString == null ? value : string.Concat(cell.InlineString.Descendants<S.Text>().Select(text => text.Text));
            }
            if (type == S.CellValues.Boolean)
            {
                return value == "1" ? "TRUE" : value == "0" ? "FALSE" : value;
            }
            // A number in a date style is a serial day count; it shows as a date, with the time
            // when it has one.
            if ((type == null || type == S.CellValues.Number) && cell.StyleIndex?.Value is uint style && dateStyles.Contains(style)
                && double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var serial) && serial >= 0 && serial < 2958466)
            {
                var date = DateTime.FromOADate(serial);
                return date.ToString(date.TimeOfDay == TimeSpan.Zero ? "yyyy-MM-dd" : "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            }
            return value;
        }

        /// <summary>
        /// The cell styles whose number format shows a date: the built-in formats 14 to 17 and 22,
        /// and custom formats with a day or year part outside quoted text.
        /// </summary>
        private static HashSet<uint> DateStyles(WorkbookPart part)
        {
            var stylesheet = part.WorkbookStylesPart?.Stylesheet;
            var customDates = new HashSet<uint>();
            foreach (var format in stylesheet?.NumberingFormats?.Elements<S.NumberingFormat>() ?? Enumerable.Empty<S.NumberingFormat>())
            {
                var code = System.Text.RegularExpressions.Regex.Replace(format.FormatCode?.Value ?? "", "\"[^\"]*\"|\\[[^\\]]*\\]|\\\\.", "");
                if (format.NumberFormatId?.Value is uint id && code.IndexOfAny(new[] { 'd', 'D', 'y', 'Y' }) >= 0)
                {
                    customDates.Add(id);
                }
            }
            var styles = new HashSet<uint>();
            var index = 0u;
            foreach (var cellFormat in stylesheet?.CellFormats?.Elements<S.CellFormat>() ?? Enumerable.Empty<S.CellFormat>())
            {
                var id = cellFormat.NumberFormatId?.Value ?? 0;
                if (id is >= 14 and <= 17 or 22 || customDates.Contains(id))
                {
                    styles.Add(index);
                }
                index++;
            }
            return styles;
        }
    }
}
