// Part of the Aspose stand-in: finding the ruled tables of a page (Tabula on PdfPig).
namespace Aspose.Pdf.Text
{
    public sealed class TableAbsorber
    {
        public List<AbsorbedTable> TableList { get; } = new();

        public void Visit(Page page) =>
            throw new NotSupportedException("Table extraction is not implemented yet.");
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
