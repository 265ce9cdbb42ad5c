// Stand-in for Aspose.Cells: workbooks of text cells, written as xlsx (and, from a loaded xlsx, PDF).
// The xlsx is written with DocumentFormat.OpenXml.
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;

namespace Aspose.Cells
{
    public enum SaveFormat { Xlsx, Pdf }

    public sealed partial class Workbook : IDisposable
    {
        public Workbook()
        {
            Worksheets.Add("Sheet1");
        }

        public WorksheetCollection Worksheets { get; } = new();

        public void Save(string fileName, SaveFormat format)
        {
            if (format == SaveFormat.Pdf)
            {
                SavePdf(fileName);
            }
            else
            {
                SaveXlsx(fileName);
            }
        }

        /// <summary>
        /// Writes every sheet in order, each cell as an inline string so its text stays text; cells
        /// holding a line break wrap. Column widths are those AutoFitColumns set.
        /// </summary>
        private void SaveXlsx(string fileName)
        {
            using var package = SpreadsheetDocument.Create(fileName, SpreadsheetDocumentType.Workbook);
            var workbookPart = package.AddWorkbookPart();
            workbookPart.Workbook = new DocumentFormat.OpenXml.Spreadsheet.Workbook();
            var styles = workbookPart.AddNewPart<WorkbookStylesPart>();
            styles.Stylesheet = NewStylesheet();
            var sheets = workbookPart.Workbook.AppendChild(new Sheets());
            for (int index = 0; index < Worksheets.Count; index++)
            {
                var worksheet = Worksheets[index];
                var worksheetPart = workbookPart.AddNewPart<WorksheetPart>();
                worksheetPart.Worksheet = NewWorksheet(worksheet);
                sheets.Append(new Sheet
                {
                    Id = workbookPart.GetIdOfPart(worksheetPart),
                    SheetId = (uint)(index + 1),
                    Name = worksheet.Name,
                });
            }
            workbookPart.Workbook.Save();
        }

        private static Stylesheet NewStylesheet() => new Stylesheet(
            new Fonts(new DocumentFormat.OpenXml.Spreadsheet.Font(new FontSize { Val = 11 }, new FontName { Val = "Calibri" })) { Count = 1 },
            new Fills(
                new Fill(new PatternFill { PatternType = PatternValues.None }),
                new Fill(new PatternFill { PatternType = PatternValues.Gray125 })) { Count = 2 },
            new Borders(new Border(new LeftBorder(), new RightBorder(), new TopBorder(), new BottomBorder(), new DiagonalBorder())) { Count = 1 },
            new CellStyleFormats(new CellFormat { FontId = 0, FillId = 0, BorderId = 0 }) { Count = 1 },
            new CellFormats(
                new CellFormat { FontId = 0, FillId = 0, BorderId = 0, FormatId = 0 },
                new CellFormat(new Alignment { WrapText = true, Vertical = VerticalAlignmentValues.Top })
                {
                    FontId = 0, FillId = 0, BorderId = 0, FormatId = 0, ApplyAlignment = true,
                }) { Count = 2 },
            new CellStyles(new CellStyle { Name = "Normal", FormatId = 0, BuiltinId = 0 }) { Count = 1 });

        private static DocumentFormat.OpenXml.Spreadsheet.Worksheet NewWorksheet(Worksheet worksheet)
        {
            var result = new DocumentFormat.OpenXml.Spreadsheet.Worksheet();
            if (worksheet.ColumnWidths.Count > 0)
            {
                result.Append(new Columns(worksheet.ColumnWidths.Select(column => new Column
                {
                    Min = (uint)(column.Key + 1),
                    Max = (uint)(column.Key + 1),
                    Width = column.Value,
                    CustomWidth = true,
                })));
            }
            var sheetData = result.AppendChild(new SheetData());
            foreach (var row in worksheet.Cells.Items.GroupBy(item => item.Key.Row))
            {
                var xmlRow = new Row { RowIndex = (uint)(row.Key + 1) };
                foreach (var item in row)
                {
                    // Characters XML cannot hold (control characters some PDFs' text brings) are left out.
                    var text = Aspose.Pdf.TextLayout.Clean(item.Value.StringValue);
                    xmlRow.Append(new DocumentFormat.OpenXml.Spreadsheet.Cell
                    {
                        CellReference = ColumnName(item.Key.Column) + (row.Key + 1),
                        DataType = CellValues.InlineString,
                        StyleIndex = text.Contains('\n') ? 1u : 0u,
                        InlineString = new InlineString(new Text(text) { Space = SpaceProcessingModeValues.Preserve }),
                    });
                }
                sheetData.Append(xmlRow);
            }
            return result;
        }

        /// <summary>The letters of a column from 0: 0 is A, 25 is Z, 26 is AA.</summary>
        private static string ColumnName(int column)
        {
            var name = "";
            for (column++; column > 0; column = (column - 1) / 26)
            {
                name = (char)('A' + (column - 1) % 26) + name;
            }
            return name;
        }

        /// <summary>
        /// The body is empty, so disposing does nothing in this stub, while Aspose.Cells' Workbook
        /// releases the resources it holds when disposed.
        /// </summary>
        public void Dispose()
        {
        }
    }

    public sealed class WorksheetCollection
    {
        private readonly List<Worksheet> sheets = new();

        public Worksheet this[int index] => sheets[index];

        public int Count => sheets.Count;

        public Worksheet Add(string sheetName)
        {
            var sheet = new Worksheet { Name = sheetName };
            sheets.Add(sheet);
            return sheet;
        }
    }

    public sealed class Worksheet
    {
        public string Name { get; set; }

        public Cells Cells { get; } = new();

        /// <summary>Column widths, in characters, by column from 0; set by AutoFitColumns.</summary>
        internal SortedDictionary<int, double> ColumnWidths { get; } = new();

        /// <summary>
        /// Makes each column that holds text as wide as its longest line of text (in characters, East
        /// Asian ones counting two, plus a little margin), within Excel's limit of 255.
        /// </summary>
        public void AutoFitColumns()
        {
            ColumnWidths.Clear();
            foreach (var column in Cells.Items.GroupBy(item => item.Key.Column))
            {
                // The width comes from counting characters, with East Asian ones counted twice,
                // and not from measuring the text in the cell's font as Aspose.Cells does, so
                // widths can differ from the library's for the same text.
                var longest = column.SelectMany(item => item.Value.StringValue.Split('\n'))
                    .Max(line => line.Sum(character => character >= '\u2E80' && character <= '\uFFEF' ? 2 : 1));
                if (longest > 0)
                {
                    ColumnWidths[column.Key] = Math.Min(longest + 2, 255);
                }
            }
        }
    }

    public sealed class Cells
    {
        internal SortedDictionary<(int Row, int Column), Cell> Items { get; } = new();

        public Cell this[int row, int column]
        {
            get
            {
                if (!Items.TryGetValue((row, column), out var cell))
                {
                    Items[(row, column)] = cell = new Cell();
                }
                return cell;
            }
        }
    }

    public sealed class Cell
    {
        public string StringValue { get; private set; } = "";

        /// <summary>Keeps the value as text; with isConverted false no number or date is parsed from it.</summary>
        public void PutValue(string stringValue, bool isConverted)
        {
            // isConverted is ignored, so the value always stays text, unlike Aspose.Cells, where
            // true turns numeric or date strings into numbers or dates.
            StringValue = stringValue ?? "";
        }
    }
}
