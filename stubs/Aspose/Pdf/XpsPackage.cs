// Part of the Aspose stand-in: XPS packages (System.IO.Compression), read as PDF pages of text and
// written from a PDF's text. A package holds a FixedDocumentSequence, its FixedDocument and one
// FixedPage per page; sizes and positions in it are in 1/96 inch, text is in Glyphs elements.
using System.Globalization;
using System.IO.Compression;
using System.Numerics;
using System.Xml.Linq;
using PdfSharp.Drawing;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;

namespace Aspose.Pdf
{
    /// <summary>
    /// Turns XPS packages into PDF pages of text, and a PDF's text into XPS packages. ReadAsPdf
    /// follows the package relationship to the sequence, its documents and their pages (PageNames,
    /// Resolve, Load), then draws each Glyphs element, through the transforms and opacities of its
    /// nested Canvas elements, onto a TextPdfWriter. Write builds the content types, relationships,
    /// sequence, document and one FixedPage per PDF page, with the words as Glyphs in the single
    /// DejaVu Sans part. Only text crosses in either direction: paths, images and non-solid brushes
    /// are dropped, unlike Aspose.Pdf, which carries graphics and images over.
    /// </summary>
    internal static class XpsPackage
    {
        private const double UnitsPerPoint = 96.0 / 72;
        private const string FontFace = "DejaVuSans";
        private const string FontPart = "/Resources/Fonts/" + FontFace + ".ttf";
        private const string DocumentPart = "/Documents/1/FixedDocument.fdoc";
        private static readonly XNamespace Xps = "http://schemas.microsoft.com/xps/2005/06";
        private static readonly XNamespace Relationships = "http://schemas.openxmlformats.org/package/2006/relationships";
        private static readonly XNamespace ContentTypes = "http://schemas.openxmlformats.org/package/2006/content-types";

        /// <summary>One PDF page per FixedPage, in its size, with the text of its Glyphs at their origins.</summary>
        public static MemoryStream ReadAsPdf(string fileName)
        {
            using var zip = ZipFile.OpenRead(fileName);
            using var writer = new TextPdfWriter();
            foreach (var pageName in PageNames(zip))
            {
                var page = Load(zip, pageName).Root;
                writer.AddPage(Number(page, "Width", 816) / UnitsPerPoint, Number(page, "Height", 1056) / UnitsPerPoint);
                DrawChildren(writer, page, Matrix3x2.Identity, 1);
            }
            return writer.ToStream();
        }

        /// <summary>
        /// Every page of the document as a FixedPage of its size, each word as Glyphs at its
        /// baseline in DejaVu Sans (a font part in the package), its letters spaced as in the PDF.
        /// Invisible words (text rendering mode 3) go in only with transparentTexts, with a
        /// transparent fill so they stay unseen but can be found and copied.
        /// </summary>
        public static void Write(Document document, string fileName, bool transparentTexts)
        {
            using var reader = document.OpenForReading();
            var pages = reader.GetPages().ToList();
            using var file = File.Create(fileName);
            using var zip = new ZipArchive(file, ZipArchiveMode.Create);

            var types = new XElement(ContentTypes + "Types",
                new[]
                {
                    ("rels", "application/vnd.openxmlformats-package.relationships+xml"),
                    ("fdseq", "application/vnd.ms-package.xps-fixeddocumentsequence+xml"),
                    ("fdoc", "application/vnd.ms-package.xps-fixeddocument+xml"),
                    ("fpage", "application/vnd.ms-package.xps-fixedpage+xml"),
                    ("ttf", "application/vnd.ms-opentype"),
                }.Select(type => new XElement(ContentTypes + "Default", new XAttribute("Extension", type.Item1), new XAttribute("ContentType", type.Item2))));
            Add(zip, "/[Content_Types].xml", types);
            Add(zip, "/_rels/.rels", Rels("http://schemas.microsoft.com/xps/2005/06/fixedrepresentation", "/FixedDocumentSequence.fdseq"));
            Add(zip, "/FixedDocumentSequence.fdseq", new XElement(Xps + "FixedDocumentSequence", new XElement(Xps + "DocumentReference", new XAttribute("Source", DocumentPart))));

            var contents = new XElement(Xps + "FixedDocument");
            for (int i = 0; i < pages.Count; i++)
            {
                var pageName = $"/Documents/1/Pages/{i + 1}.fpage";
                var page = PageElement(pages[i], transparentTexts);
                contents.Add(new XElement(Xps + "PageContent", new XAttribute("Source", pageName), page.Attribute("Width"), page.Attribute("Height")));
                Add(zip, pageName, page);
                Add(zip, $"/Documents/1/Pages/_rels/{i + 1}.fpage.rels", Rels("http://schemas.microsoft.com/xps/2005/06/required-resource", FontPart));
            }
            Add(zip, DocumentPart, contents);

            using var font = zip.CreateEntry(FontPart.TrimStart('/')).Open();
            font.Write(new StubFonts().GetFont(FontFace));
        }

        private static XElement PageElement(UglyToad.PdfPig.Content.Page page, bool transparentTexts)
        {
            var box = page.MediaBox.Bounds;
            var element = new XElement(Xps + "FixedPage",
                new XAttribute("Width", Format(page.Width * UnitsPerPoint)),
                new XAttribute("Height", Format(page.Height * UnitsPerPoint)),
                new XAttribute(XNamespace.Xml + "lang", "und"));
            foreach (var word in page.GetWords().Where(word => !string.IsNullOrWhiteSpace(word.Text) && word.Letters.Count > 0))
            {
                var letters = word.Letters;
                var invisible = letters.All(letter => letter.RenderingMode == TextRenderingMode.Neither);
                var size = letters[0].PointSize;
                if ((invisible && !transparentTexts) || size <= 0)
                {
                    continue;
                }
                // Characters XML cannot hold (such as control codes from unmapped glyphs) are left out.
                var text = TextLayout.Clean(word.Text);
                if (text.Trim().Length == 0)
                {
                    continue;
                }
                var (red, green, blue) = letters[0].Color?.ToRGBValues() ?? (0d, 0d, 0d);
                var fill = invisible ? "#00000000" : $"#FF{(int)Math.Round(red * 255):X2}{(int)Math.Round(green * 255):X2}{(int)Math.Round(blue * 255):X2}";
                var glyphs = new XElement(Xps + "Glyphs",
                    new XAttribute("Fill", fill),
                    new XAttribute("FontUri", FontPart),
                    new XAttribute("FontRenderingEmSize", Format(size * UnitsPerPoint)),
                    new XAttribute("OriginX", Format((letters[0].StartBaseLine.X - box.Left) * UnitsPerPoint)),
                    new XAttribute("OriginY", Format((box.Top - letters[0].StartBaseLine.Y) * UnitsPerPoint)),
                    new XAttribute("UnicodeString", text.StartsWith('{') ? "{}" + text : text));

                // With one letter to a character, each advance is the distance to the next letter
                // in hundredths of the em size, so the word keeps the PDF's width.
                var advances = letters.Zip(letters.Skip(1), (letter, next) => (next.StartBaseLine.X - letter.StartBaseLine.X) / size * 100).ToList();
                if (text.Length == letters.Count && advances.Count > 0 && advances.All(advance => advance > 0))
                {
                    glyphs.Add(new XAttribute("Indices", string.Join(";", advances.Select(advance => "," + Format(advance)))));
                }
                element.Add(glyphs);
            }
            return element;
        }

        private static XElement Rels(string type, string target) =>
            new XElement(Relationships + "Relationships",
                new XElement(Relationships + "Relationship", new XAttribute("Id", "R1"), new XAttribute("Type", type), new XAttribute("Target", target)));

        private static void Add(ZipArchive zip, string partName, XElement root)
        {
            using var stream = zip.CreateEntry(partName.TrimStart('/')).Open();
            new XDocument(new XDeclaration("1.0", "utf-8", null), root).Save(stream);
        }

        /// <summary>The page parts in reading order: package relationship → FixedDocumentSequence → FixedDocuments → PageContents.</summary>
        private static IEnumerable<string> PageNames(ZipArchive zip)
        {
            var start = Load(zip, "/_rels/.rels").Root.Elements()
                .FirstOrDefault(relationship => ((string)relationship.Attribute("Type") ?? "").EndsWith("/fixedrepresentation", StringComparison.Ordinal))
                ?? throw new InvalidDataException("The file is not an XPS document.");
            var sequenceName = Resolve("/", (string)start.Attribute("Target"));
            var sequence = Load(zip, sequenceName).Root;
            var documents = sequence.Name.LocalName == "FixedDocument"
                ? new[] { sequenceName }
                : sequence.Elements().Where(element => element.Name.LocalName == "DocumentReference").Select(reference => Resolve(sequenceName, (string)reference.Attribute("Source")));
            foreach (var documentName in documents)
            {
                foreach (var content in Load(zip, documentName).Root.Elements().Where(element => element.Name.LocalName == "PageContent"))
                {
                    yield return Resolve(documentName, (string)content.Attribute("Source"));
                }
            }
        }

        /// <summary>A part name, from a reference relative to the part that holds it or absolute.</summary>
        private static string Resolve(string baseName, string target) =>
            Uri.UnescapeDataString(new Uri(new Uri("http://package" + baseName), target ?? "").AbsolutePath);

        private static XDocument Load(ZipArchive zip, string partName)
        {
            var entry = zip.Entries.FirstOrDefault(candidate => string.Equals("/" + Uri.UnescapeDataString(candidate.FullName), partName, StringComparison.OrdinalIgnoreCase))
                ?? throw new InvalidDataException($"The XPS package has no part {partName}.");
            using var stream = entry.Open();
            return XDocument.Load(stream);
        }

        /// <summary>The Canvas and Glyphs inside an element; a child's own transform applies before its parent's, and opacities multiply.</summary>
        private static void DrawChildren(TextPdfWriter writer, XElement parent, Matrix3x2 transform, double opacity)
        {
            foreach (var child in parent.Elements())
            {
                var name = child.Name.LocalName;
                if (name != "Canvas" && name != "Glyphs")
                {
                    continue;
                }
                var childTransform = RenderTransform(child) * transform;
                var childOpacity = opacity * Number(child, "Opacity", 1);
                if (name == "Canvas")
                {
                    DrawChildren(writer, child, childTransform, childOpacity);
                }
                else
                {
                    DrawGlyphs(writer, child, childTransform, childOpacity);
                }
            }
        }

        private static void DrawGlyphs(TextPdfWriter writer, XElement glyphs, Matrix3x2 transform, double opacity)
        {
            var text = (string)glyphs.Attribute("UnicodeString") ?? "";
            if (text.StartsWith("{}", StringComparison.Ordinal))
            {
                text = text[2..];
            }
            var size = Number(glyphs, "FontRenderingEmSize", 0) * Math.Sqrt(Math.Abs(transform.GetDeterminant())) / UnitsPerPoint;
            if (text.Trim().Length == 0 || size <= 0)
            {
                return;
            }
            var origin = Vector2.Transform(new Vector2((float)Number(glyphs, "OriginX", 0), (float)Number(glyphs, "OriginY", 0)), transform);
            // The Glyphs' FontUri is ignored and every run is drawn in the writer's DejaVu family,
            // with bold taken only from StyleSimulations, whereas Aspose.Pdf keeps the XPS
            // document's own fonts.
            var bold = ((string)glyphs.Attribute("StyleSimulations") ?? "").Contains("Bold", StringComparison.Ordinal);
            var fill = (string)glyphs.Attribute("Fill")
                ?? (string)glyphs.Elements().FirstOrDefault(element => element.Name.LocalName == "Glyphs.Fill")?.Elements().FirstOrDefault()?.Attribute("Color");
            var color = Color(fill);
            writer.DrawText(text, origin.X / UnitsPerPoint, origin.Y / UnitsPerPoint, size, bold, XColor.FromArgb((int)Math.Round(color.A * Math.Clamp(opacity, 0, 1) * 255), color));
        }

        /// <summary>An element's RenderTransform, given as an attribute or a MatrixTransform child; anything else counts as none.</summary>
        private static Matrix3x2 RenderTransform(XElement element)
        {
            var matrix = (string)element.Attribute("RenderTransform")
                ?? (string)element.Elements().FirstOrDefault(child => child.Name.LocalName.EndsWith(".RenderTransform", StringComparison.Ordinal))
                    ?.Elements().FirstOrDefault(child => child.Name.LocalName == "MatrixTransform")?.Attribute("Matrix");
            var values = (matrix ?? "").Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(value => float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var number) ? number : float.NaN)
                .ToList();
            return values.Count == 6 && values.All(float.IsFinite)
                ? new Matrix3x2(values[0], values[1], values[2], values[3], values[4], values[5])
                : Matrix3x2.Identity;
        }

        /// <summary>"#AARRGGBB" or "#RRGGBB"; any other colour (scRGB, profiles, none) is drawn black.</summary>
        private static XColor Color(string value)
        {
            if (value != null && value.StartsWith('#') && (value.Length == 7 || value.Length == 9)
                && uint.TryParse(value[1..], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var argb))
            {
                return XColor.FromArgb(value.Length == 7 ? argb | 0xFF000000 : argb);
            }
            return XColors.Black;
        }

        private static double Number(XElement element, string attribute, double fallback) =>
            double.TryParse((string)element.Attribute(attribute), NumberStyles.Float, CultureInfo.InvariantCulture, out var value) ? value : fallback;

        private static string Format(double value) => Math.Round(value, 3).ToString(CultureInfo.InvariantCulture);
    }
}
