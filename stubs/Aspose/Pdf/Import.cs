// Part of the Aspose stand-in: opening EPUB and XPS files as PDF documents, and saving a PDF as XPS.
using System.Net;
using System.Text.RegularExpressions;
using VersOne.Epub;

namespace Aspose.Pdf
{
    /// <summary>An EPUB opens as its reading order's text on A4 pages, each document of the book starting a page.</summary>
    public sealed class EpubLoadOptions : LoadOptions
    {
        private static readonly Regex Tokens = new(@"<!--.*?-->|<[!?][^>]*>|<(/?)([A-Za-z][A-Za-z0-9:]*)[^>]*?(/?)>|[^<]+|<", RegexOptions.Singleline | RegexOptions.Compiled);
        private static readonly HashSet<string> Blocks = new(StringComparer.OrdinalIgnoreCase)
        {
            "p", "div", "br", "li", "tr", "td", "th", "dt", "dd", "blockquote", "pre", "section", "article", "header",
            "footer", "aside", "figure", "figcaption", "table", "ul", "ol", "dl", "hr", "h1", "h2", "h3", "h4", "h5", "h6",
        };
        private static readonly HashSet<string> Hidden = new(StringComparer.OrdinalIgnoreCase) { "head", "script", "style" };

        internal override MemoryStream ConvertToPdf(string filename)
        {
            var book = EpubReader.ReadBook(filename);
            using var writer = new TextPdfWriter();
            foreach (var file in book.ReadingOrder)
            {
                writer.BreakPage();
                foreach (var (text, size, bold) in Paragraphs(file.Content ?? ""))
                {
                    writer.WriteParagraph(text, size, bold);
                }
            }
            return writer.ToStream();
        }

        /// <summary>
        /// The paragraphs of an (X)HTML document's body: block elements and line breaks end a
        /// paragraph, white space runs collapse, list items get a bullet, and headings are larger
        /// and bold. The head, scripts and styles are left out.
        /// </summary>
        internal static List<(string Text, double Size, bool Bold)> Paragraphs(string html)
        {
            var paragraphs = new List<(string, double, bool)>();
            var text = new System.Text.StringBuilder();
            var heading = 0;
            var hidden = 0;

            void Flush()
            {
                var line = Regex.Replace(text.ToString(), @"\s+", " ").Trim();
                if (line.Length > 0 && line != "•")
                {
                    var size = heading switch { 1 => 20, 2 => 16, 3 => 14, > 3 => 12, _ => 11 };
                    paragraphs.Add((line, size, heading > 0));
                }
                text.Clear();
            }

            foreach (Match token in Tokens.Matches(html))
            {
                var name = token.Groups[2].Value;
                if (name.Length == 0)
                {
                    if (hidden == 0 && !token.Value.StartsWith("<!", StringComparison.Ordinal) && !token.Value.StartsWith("<?", StringComparison.Ordinal))
                    {
                        text.Append(WebUtility.HtmlDecode(token.Value));
                    }
                    continue;
                }
                var closing = token.Groups[1].Value == "/";
                var selfClosing = token.Groups[3].Value == "/";
                if (Hidden.Contains(name))
                {
                    hidden = Math.Max(0, hidden + (selfClosing ? 0 : closing ? -1 : 1));
                    continue;
                }
                if (!Blocks.Contains(name))
                {
                    continue;
                }
                Flush();
                var level = Regex.Match(name, "^[hH]([1-6])$");
                if (level.Success)
                {
                    heading = closing ? 0 : int.Parse(level.Groups[1].Value);
                }
                if (!closing && name.Equals("li", StringComparison.OrdinalIgnoreCase))
                {
                    text.Append("• ");
                }
            }
            Flush();
            return paragraphs;
        }
    }

    /// <summary>An XPS document opens as one PDF page per FixedPage with the text of its Glyphs.</summary>
    public sealed class XpsLoadOptions : LoadOptions
    {
        internal override MemoryStream ConvertToPdf(string filename) => XpsPackage.ReadAsPdf(filename);
    }

    public sealed class XpsSaveOptions : SaveOptions
    {
        /// <summary>
        /// Whether invisible text (PDF text rendering mode 3, as OCR layers use) is written, with a
        /// transparent fill. This replacement's own default is false: the XPS shows what the
        /// PDF's pages show, and the hidden text goes in only when asked for.
        /// </summary>
        public bool SaveTransparentTexts { get; set; }

        internal override void Save(Document document, string outputFileName) =>
            XpsPackage.Write(document, outputFileName, SaveTransparentTexts);
    }
}
