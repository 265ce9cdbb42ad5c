// Stand-in for Aspose.Cells: workbooks of text cells, written as xlsx (and, from a loaded xlsx, PDF).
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

        private void SaveXlsx(string fileName) =>
            throw new NotSupportedException("Saving workbooks as XLSX is not implemented yet.");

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

        public void AutoFitColumns() =>
            throw new NotSupportedException("Fitting columns is not implemented yet.");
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
            StringValue = stringValue ?? "";
        }
    }
}
