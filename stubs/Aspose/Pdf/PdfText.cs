// Part of the Aspose stand-in: reads the text of a document's pages with positions (PdfPig), as
// lines from top to bottom and words from left to right, for the converters that write text out.
namespace Aspose.Pdf
{
    internal sealed record PdfWord(string Text, double Left, double Bottom, double Right, double Top, double FontSize);

    internal sealed record PdfLine(IReadOnlyList<PdfWord> Words)
    {
        public double Top => Words.Max(word => word.Top);

        public double Bottom => Words.Min(word => word.Bottom);

        public double Left => Words[0].Left;

        public double FontSize => Words.Max(word => word.FontSize);

        public string Text => string.Join(" ", Words.Select(word => word.Text));
    }

    internal sealed record PdfPageText(int Number, double Width, double Height, IReadOnlyList<PdfLine> Lines)
    {
        public string Text => string.Join("\n", Lines.Select(line => line.Text));
    }

    internal static class PdfText
    {
        /// <summary>Every page of the document as it stands now.</summary>
        public static List<PdfPageText> Read(Document document)
        {
            using var reader = document.OpenForReading();
            return reader.GetPages().Select(ReadPage).ToList();
        }

        public static PdfPageText ReadPage(UglyToad.PdfPig.Content.Page page)
        {
            var words = page.GetWords()
                .Where(word => !string.IsNullOrWhiteSpace(word.Text))
                .Select(word => new PdfWord(
                    word.Text,
                    word.BoundingBox.Left,
                    word.BoundingBox.Bottom,
                    word.BoundingBox.Right,
                    word.BoundingBox.Top,
                    word.Letters.Count > 0 ? word.Letters.Max(letter => letter.PointSize) : 0))
                .ToList();

            // Words whose vertical centres lie within half a line height of a line's first word
            // join that line; lines are kept top to bottom, words left to right.
            var lines = new List<List<PdfWord>>();
            foreach (var word in words.OrderByDescending(word => (word.Top + word.Bottom) / 2).ThenBy(word => word.Left))
            {
                var middle = (word.Top + word.Bottom) / 2;
                var line = lines.FirstOrDefault(candidate =>
                {
                    var first = candidate[0];
                    return Math.Abs((first.Top + first.Bottom) / 2 - middle) <= Math.Max(first.Top - first.Bottom, 1) / 2;
                });
                if (line == null)
                {
                    lines.Add(line = new List<PdfWord>());
                }
                line.Add(word);
            }

            return new PdfPageText(
                page.Number,
                page.Width,
                page.Height,
                lines.Select(line => new PdfLine(line.OrderBy(word => word.Left).ToList())).OrderByDescending(line => line.Top).ToList());
        }
    }
}
