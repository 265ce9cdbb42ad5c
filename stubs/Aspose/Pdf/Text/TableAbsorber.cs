// Part of the Aspose stand-in: finding the ruled tables of a page (Tabula on PdfPig).
using Tabula;
using Tabula.Extractors;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Util;

namespace Aspose.Pdf.Text
{
    public sealed class TableAbsorber
    {
        public List<AbsorbedTable> TableList { get; } = new();

        /// <summary>
        /// Adds the ruled tables of the page, as the page stands now, to TableList: Tabula's lattice
        /// (spreadsheet) extraction finds the tables and their cells from the ruling lines, and each
        /// cell gets the words whose letters lie inside it.
        /// </summary>
        public void Visit(Page page)
        {
            using var reader = page.Document.OpenForReading();
            var area = ObjectExtractor.Extract(reader, page.Number);
            var letters = area.PdfPage.Letters.Where(letter => !string.IsNullOrWhiteSpace(letter.Value)).ToList();
            foreach (var table in new SpreadsheetExtractionAlgorithm().Extract(area))
            {
                var absorbedTable = new AbsorbedTable { Rectangle = ToRectangle(table) };
                foreach (var row in table.Rows)
                {
                    var absorbedRow = new AbsorbedRow();
                    // Rows are filled up to the table's width with empty placeholders, and a
                    // spanning cell may stand in more than one place: only the real cells count.
                    foreach (var cell in row.Where(cell => cell.Width > 0 && cell.Height > 0).Distinct())
                    {
                        var absorbedCell = new AbsorbedCell { Rectangle = ToRectangle(cell) };
                        absorbedCell.TextFragments.AddRange(ReadFragments(cell, letters));
                        absorbedRow.CellList.Add(absorbedCell);
                    }
                    if (absorbedRow.CellList.Count > 0)
                    {
                        absorbedTable.RowList.Add(absorbedRow);
                    }
                }
                if (absorbedTable.RowList.Count > 0)
                {
                    TableList.Add(absorbedTable);
                }
            }
        }

        private static Rectangle ToRectangle(TableRectangle rectangle) =>
            new Rectangle(rectangle.Left, rectangle.Bottom, rectangle.Right, rectangle.Top);

        /// <summary>
        /// The words made of the letters whose centres lie in the cell, in reading order: lines from
        /// top to bottom (a baseline within half the font size joins a line), words left to right.
        /// </summary>
        private static IEnumerable<TextFragment> ReadFragments(Cell cell, List<Letter> letters)
        {
            var inside = letters.Where(letter =>
            {
                var box = letter.BoundingBox;
                var x = (box.Left + box.Right) / 2;
                var y = (box.Bottom + box.Top) / 2;
                return x >= cell.Left && x <= cell.Right && y >= cell.Bottom && y <= cell.Top;
            }).ToList();
            var lines = new List<List<Word>>();
            foreach (var word in DefaultWordExtractor.Instance.GetWords(inside).OrderByDescending(Baseline))
            {
                var line = lines.FirstOrDefault(candidate => Math.Abs(Baseline(candidate[0]) - Baseline(word)) <= FontSize(candidate[0]) / 2);
                if (line == null)
                {
                    lines.Add(line = new List<Word>());
                }
                line.Add(word);
            }
            return lines.SelectMany(line => line.OrderBy(word => word.BoundingBox.Left)).Select(word =>
            {
                var fragment = new TextFragment
                {
                    Text = word.Text,
                    Position = new Position(word.BoundingBox.Left, Baseline(word)),
                    Rectangle = new Rectangle(word.BoundingBox.Left, word.BoundingBox.Bottom, word.BoundingBox.Right, word.BoundingBox.Top),
                };
                fragment.TextState.FontSize = (float)FontSize(word);
                return fragment;
            });
        }

        private static double Baseline(Word word) => word.Letters[0].StartBaseLine.Y;

        private static double FontSize(Word word) => word.Letters.Max(letter => letter.PointSize);
    }

    public sealed class AbsorbedTable
    {
        public Rectangle Rectangle { get; internal set; }

        public List<AbsorbedRow> RowList { get; } = new();
    }

    public sealed class AbsorbedRow
    {
        public List<AbsorbedCell> CellList { get; } = new();
    }

    public sealed class AbsorbedCell
    {
        public Rectangle Rectangle { get; internal set; }

        public List<TextFragment> TextFragments { get; } = new();
    }

    public sealed class TextFragment
    {
        public string Text { get; internal set; }

        public TextState TextState { get; } = new();

        public Position Position { get; internal set; }

        public Rectangle Rectangle { get; internal set; }
    }

    public sealed partial class TextState
    {
        public float FontSize { get; internal set; }
    }

    public sealed class Position
    {
        public Position(double xIndent, double yIndent)
        {
            XIndent = xIndent;
            YIndent = yIndent;
        }

        public double XIndent { get; }

        public double YIndent { get; }
    }
}
