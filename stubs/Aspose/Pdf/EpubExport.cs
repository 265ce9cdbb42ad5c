// Part of the Aspose stand-in: writes a PDF's text as an EPUB 3 book (System.IO.Compression), for
// EpubSaveOptions: the mimetype entry first and stored, META-INF/container.xml, the package
// document with the title and author, a navigation document and one XHTML document per page.
using System.Globalization;
using System.IO.Compression;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace Aspose.Pdf
{
    internal static class EpubExport
    {
        private static readonly XNamespace Xhtml = "http://www.w3.org/1999/xhtml";
        private static readonly XNamespace Ops = "http://www.idpf.org/2007/ops";
        private static readonly XNamespace Opf = "http://www.idpf.org/2007/opf";
        private static readonly XNamespace Dc = "http://purl.org/dc/elements/1.1/";
        private static readonly XNamespace Container = "urn:oasis:names:tc:opendocument:xmlns:container";

        public static void Save(List<PdfPageText> pages, string title, string author, bool flow, string outputFileName)
        {
            title = string.IsNullOrWhiteSpace(title) ? Path.GetFileNameWithoutExtension(outputFileName) : TextLayout.Clean(title);
            var names = pages.Select((page, index) => $"page{index + 1}").ToList();

            using var file = new FileStream(outputFileName, FileMode.Create, FileAccess.ReadWrite);
            using var archive = new ZipArchive(file, ZipArchiveMode.Create);

            // Readers identify the book by the first entry: named "mimetype", stored, no extra field.
            using (var writer = new StreamWriter(archive.CreateEntry("mimetype", CompressionLevel.NoCompression).Open()))
            {
                writer.Write("application/epub+zip");
            }

            Write(archive, "META-INF/container.xml", new XElement(Container + "container",
                new XAttribute("version", "1.0"),
                new XElement(Container + "rootfiles",
                    new XElement(Container + "rootfile",
                        new XAttribute("full-path", "OEBPS/content.opf"),
                        new XAttribute("media-type", "application/oebps-package+xml")))));

            var metadata = new XElement(Opf + "metadata",
                new XAttribute(XNamespace.Xmlns + "dc", Dc),
                new XElement(Dc + "identifier", new XAttribute("id", "book-id"), "urn:uuid:" + Guid.NewGuid()),
                new XElement(Dc + "title", title),
                new XElement(Dc + "language", "en"),
                new XElement(Opf + "meta", new XAttribute("property", "dcterms:modified"),
                    DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture)));
            if (!string.IsNullOrWhiteSpace(author))
            {
                metadata.Add(new XElement(Dc + "creator", TextLayout.Clean(author)));
            }
            Write(archive, "OEBPS/content.opf", new XElement(Opf + "package",
                new XAttribute("version", "3.0"),
                new XAttribute("unique-identifier", "book-id"),
                new XAttribute(XNamespace.Xml + "lang", "en"),
                metadata,
                new XElement(Opf + "manifest",
                    new XElement(Opf + "item",
                        new XAttribute("id", "nav"),
                        new XAttribute("href", "nav.xhtml"),
                        new XAttribute("media-type", "application/xhtml+xml"),
                        new XAttribute("properties", "nav")),
                    names.Select(name => new XElement(Opf + "item",
                        new XAttribute("id", name),
                        new XAttribute("href", name + ".xhtml"),
                        new XAttribute("media-type", "application/xhtml+xml")))),
                new XElement(Opf + "spine", names.Select(name => new XElement(Opf + "itemref", new XAttribute("idref", name))))));

            Write(archive, "OEBPS/nav.xhtml", Page(title,
                new XElement(Xhtml + "nav",
                    new XAttribute(Ops + "type", "toc"),
                    new XAttribute("id", "toc"),
                    new XElement(Xhtml + "ol", names.Select((name, index) => new XElement(Xhtml + "li",
                        new XElement(Xhtml + "a", new XAttribute("href", name + ".xhtml"), $"Page {index + 1}")))))));

            for (int i = 0; i < pages.Count; i++)
            {
                // Each page becomes plain XHTML paragraphs of its extracted text only; images,
                // fonts and positions on the page are not carried over, unlike Aspose.Pdf's EPUB
                // export, which also keeps images and styling.
                Write(archive, $"OEBPS/{names[i]}.xhtml", Page($"Page {i + 1}",
                    TextLayout.Blocks(pages[i], flow).Select(block => new XElement(Xhtml + "p", TextLayout.Text(block)))));
            }
        }

        /// <summary>An XHTML document with the given title and body content.</summary>
        private static XElement Page(string title, params object[] body) => new XElement(Xhtml + "html",
            new XAttribute(XNamespace.Xmlns + "epub", Ops),
            new XAttribute(XNamespace.Xml + "lang", "en"),
            new XElement(Xhtml + "head", new XElement(Xhtml + "title", title)),
            new XElement(Xhtml + "body", body));

        private static void Write(ZipArchive archive, string name, XElement root)
        {
            using var stream = archive.CreateEntry(name, CompressionLevel.Optimal).Open();
            var document = root.Name == Xhtml + "html"
                ? new XDocument(new XDeclaration("1.0", "utf-8", null), new XDocumentType("html", null, null, null), root)
                : new XDocument(new XDeclaration("1.0", "utf-8", null), root);
            using var writer = XmlWriter.Create(stream, new XmlWriterSettings { Encoding = new UTF8Encoding(false) });
            document.Save(writer);
        }
    }
}
