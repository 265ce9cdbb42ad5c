/*
 * Pulls tables from a range of PDF pages into JSON and, separately, builds an xlsx workbook from a
 * JSON array of named tables, one worksheet per table. ReadTable snaps each cell's left edge to
 * shared column positions and uses ReadCell to join the cell's text. Continues decides whether a
 * page's first table carries on the table that ended on the previous page. The two public methods
 * share no state: WriteWorkbook reads Name and Rows, while WriteToJson writes FirstPage, LastPage
 * and Rows.
 */
using Aspose.Cells;
using Aspose.Pdf;
using Aspose.Pdf.Text;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;

namespace PDFOfficeBack
{
    internal static class PdfCsvTables
    {
        /// <summary>
        /// FirstPage is fixed at creation, while LastPage grows as continuation pages are merged
        /// in. Columns is used by Continues, and because it is internal, System.Text.Json's default
        /// settings leave it out of the JSON.
        /// </summary>
        private sealed class TableData
        {
            public TableData(int pageNumber, List<double> columns, List<string[]> rows)
            {
                FirstPage = pageNumber;
                LastPage = pageNumber;
                Columns = columns;
                Rows = rows;
            }

            public int FirstPage { get; }
            public int LastPage { get; set; }
            public List<string[]> Rows { get; }
            internal List<double> Columns { get; }
        }

        private sealed class WorkbookTable
        {
            public string Name { get; set; } = "";
            public string[][] Rows { get; set; } = Array.Empty<string[]>();
        }

        public static void WriteToJson(string source, string target, int firstPage, int lastPage)
        {
            using var document = new Document(source, "");
            // A lastPage of -1 means through the final page, and page numbers are 1-based as in
            // Aspose.Pdf's Pages collection.
            if (lastPage == -1) lastPage = document.Pages.Count;
            if (firstPage < 1 || lastPage < firstPage || lastPage > document.Pages.Count)
                throw new ArgumentOutOfRangeException(nameof(lastPage), $"Select pages within 1–{document.Pages.Count}.");

            // The first table on a page that continues the last table of the
            // previous page is merged into it, without its repeated title row.
            var tables = new List<TableData>();
            for (int number = firstPage; number <= lastPage; number++)
            {
                var absorber = new TableAbsorber();
                absorber.Visit(document.Pages[number]);
                bool firstOnPage = true;
                // Orders tables top to bottom, since PDF y grows upward, and then left to right,
                // so the first table read is the topmost one on the page.
                foreach (var absorbedTable in absorber.TableList
                    .OrderByDescending(table => table.Rectangle.URY)
                    .ThenBy(table => table.Rectangle.LLX))
                {
                    var table = ReadTable(absorbedTable, number);
                    if (table == null) continue;
                    // Only the first non-empty table on a page can be merged, because firstOnPage
                    // is cleared only after a table gets past ReadTable.
                    if (firstOnPage && tables.Count > 0 && Continues(tables[^1], table))
                    {
                        var previous = tables[^1];
                        previous.Rows.AddRange(table.Rows.Skip(1));
                        previous.LastPage = number;
                    }
                    else tables.Add(table);
                    firstOnPage = false;
                }
            }

            using var stream = File.Create(target);
            JsonSerializer.SerializeAsync(stream, tables).GetAwaiter().GetResult();
        }

        public static void WriteWorkbook(string source, string target)
        {
            using var stream = File.OpenRead(source);
            var tables = JsonSerializer.DeserializeAsync<WorkbookTable[]>(stream).GetAwaiter().GetResult();
            if (tables == null || tables.Length == 0) throw new InvalidDataException("The workbook requires at least one table.");

            // Each table occupies its own worksheet.
            using var workbook = new Workbook();
            for (int tableIndex = 0; tableIndex < tables.Length; tableIndex++)
            {
                var table = tables[tableIndex];
                // A new Workbook already holds one worksheet, so the first table reuses and
                // renames it.
                var worksheet = tableIndex == 0 ? workbook.Worksheets[0] : workbook.Worksheets.Add(table.Name);
                if (tableIndex == 0) worksheet.Name = table.Name;
                for (int row = 0; row < table.Rows.Length; row++)
                {
                    for (int column = 0; column < table.Rows[row].Length; column++)
                    {
                        var cell = table.Rows[row][column];
                        // Empty strings leave the cell blank, and false stores the text as given
                        // instead of converting it to a number or date.
                        if (cell.Length > 0) worksheet.Cells[row, column].PutValue(cell, false);
                    }
                }
                worksheet.AutoFitColumns();
            }
            workbook.Save(target, Aspose.Cells.SaveFormat.Xlsx);
        }

        /// <summary>
        /// Builds the column grid from every cell's left edge, sorted, and keeps an edge only when
        /// it lies more than 1 unit right of the last kept edge. For example, 50, 50.4, 120 gives
        /// [50, 120], and 50, 50.8, 51.6 gives [50, 51.6]. Returns null when every cell's text is
        /// empty.
        /// </summary>
        private static TableData ReadTable(AbsorbedTable table, int pageNumber)
        {
            var columns = table.RowList.SelectMany(row => row.CellList).Select(cell => cell.Rectangle.LLX).OrderBy(left => left)
                .Aggregate(new List<double>(), (result, left) => { if (result.Count == 0 || left - result[^1] > 1) result.Add(left); return result; });
            var rows = new List<string[]>();
            foreach (var tableRow in table.RowList)
            {
                var row = new string[columns.Count]; Array.Fill(row, "");
                int index = 0;
                // The index only moves forward and stops at the first column within 1 unit of the
                // cell's left edge, or at the last column. With [50, 120, 200], a cell at 121
                // lands in column 1, and cells that share a column are joined with a space.
                foreach (var cell in tableRow.CellList.OrderBy(cell => cell.Rectangle.LLX))
                {
                    while (index + 1 < columns.Count && cell.Rectangle.LLX - columns[index] > 1) index++;
                    var text = ReadCell(cell);
                    if (text.Length > 0) row[index] = string.IsNullOrEmpty(row[index]) ? text : row[index] + " " + text;
                }
                rows.Add(row);
            }
            return rows.Any(row => row.Any(cell => cell.Length > 0)) ? new TableData(pageNumber, columns, rows) : null;
        }

        /// <summary>
        /// Compares each fragment with the previous non-empty one, using the smaller of the two
        /// font sizes. At size 10, a vertical shift over 5 starts a new line; otherwise a gap over
        /// 2 adds a space unless whitespace already separates them.
        /// </summary>
        private static string ReadCell(AbsorbedCell cell)
        {
            var result = new StringBuilder(); TextFragment? previous = null;
            foreach (var fragment in cell.TextFragments)
            {
                if (string.IsNullOrEmpty(fragment.Text)) continue;
                if (previous != null)
                {
                    var size = Math.Min(previous.TextState.FontSize, fragment.TextState.FontSize);
                    if (Math.Abs(fragment.Position.YIndent - previous.Position.YIndent) > size / 2) result.Append('\n');
                    else if (fragment.Rectangle.LLX - previous.Rectangle.URX > size / 5 && !char.IsWhiteSpace(result[^1]) && !char.IsWhiteSpace(fragment.Text[0])) result.Append(' ');
                }
                result.Append(fragment.Text); previous = fragment;
            }
            return result.ToString().Trim();
        }

        /// <summary>
        /// Requires that next start on the page right after previous ends, that both tables have
        /// two or more rows, that they share a column count of at least two, and that their first
        /// rows are equal ordinal text containing a letter.
        /// </summary>
        private static bool Continues(TableData previous, TableData next)
        {
            if (previous.LastPage + 1 != next.FirstPage || previous.Rows.Count < 2 || next.Rows.Count < 2 || previous.Columns.Count < 2 || previous.Columns.Count != next.Columns.Count)
                return false;
            var title = previous.Rows[0];
            if (!title.Any(cell => cell.Any(char.IsLetter)) || !title.SequenceEqual(next.Rows[0], StringComparer.Ordinal)) return false;
            // Compares offsets from each table's first column, so a table shifted sideways still
            // matches. For example, [50, 120, 200] against [60, 131, 210] gives 70 vs 71 and 150
            // vs 150, all within 2.
            for (int column = 1; column < previous.Columns.Count; column++)
                if (Math.Abs((previous.Columns[column] - previous.Columns[0]) - (next.Columns[column] - next.Columns[0])) > 2)
                    return false;
            return true;
        }
    }
}
