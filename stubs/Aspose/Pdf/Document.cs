// Stand-in for Aspose.Pdf's document model (Document, pages, info, rectangles), with only the
// members PDFOfficeBack calls. The PDF itself is opened, edited and saved by PDFsharp.
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;

namespace Aspose.Pdf
{
    public partial class Document : IDisposable
    {
        internal PdfDocument Pdf { get; private set; }

        public Document(string filename) : this(filename, "")
        {
        }

        public Document(string filename, string password)
        {
            Pdf = string.IsNullOrEmpty(password)
                ? PdfReader.Open(filename, PdfDocumentOpenMode.Modify)
                : PdfReader.Open(filename, password, PdfDocumentOpenMode.Modify);
            Pages = new PageCollection(this);
            Info = new DocumentInfo(this);
        }

        /// <summary>Opens a non-PDF source, which the load options turn into a PDF first.</summary>
        public Document(string filename, LoadOptions options)
        {
            using var pdf = options.ConvertToPdf(filename);
            pdf.Position = 0;
            Pdf = PdfReader.Open(pdf, PdfDocumentOpenMode.Modify);
            Pages = new PageCollection(this);
            Info = new DocumentInfo(this);
        }

        public PageCollection Pages { get; }

        public DocumentInfo Info { get; }

        public void Save(string outputFileName)
        {
            File.WriteAllBytes(outputFileName, ToBytes());
        }

        public void Save(string outputFileName, SaveOptions options)
        {
            options.Save(this, outputFileName);
        }

        public void Save(string outputFileName, SaveFormat format)
        {
            // Html is the one format PDFOfficeBack saves by name.
            HtmlExport.Save(this, outputFileName);
        }

        /// <summary>The document as it stands now, written as PDF bytes; the document stays open for more edits.</summary>
        internal byte[] ToBytes()
        {
            using var stream = new MemoryStream();
            Pdf.Save(stream, false);
            var bytes = stream.ToArray();

            // PDFsharp saves a document only once, so the saved bytes are opened again in its place
            // and the pages rebound, which lets the document be edited and saved again.
            var saved = Pdf;
            Pdf = PdfReader.Open(new MemoryStream(bytes), PdfDocumentOpenMode.Modify);
            Pages.Rebind();
            saved.Dispose();
            return bytes;
        }

        /// <summary>The document as it stands now, opened for reading text and positions with PdfPig.</summary>
        internal UglyToad.PdfPig.PdfDocument OpenForReading() => UglyToad.PdfPig.PdfDocument.Open(ToBytes());

        public void Dispose()
        {
            Pdf?.Dispose();
        }
    }

    public sealed class DocumentInfo
    {
        private readonly Document document;

        internal DocumentInfo(Document document)
        {
            this.document = document;
        }

        public string Title { get => document.Pdf.Info.Title; set => document.Pdf.Info.Title = value ?? ""; }

        public string Author { get => document.Pdf.Info.Author; set => document.Pdf.Info.Author = value ?? ""; }

        public string Subject { get => document.Pdf.Info.Subject; set => document.Pdf.Info.Subject = value ?? ""; }
    }

    /// <summary>The pages of a document, numbered from 1.</summary>
    public sealed class PageCollection
    {
        private readonly Document document;
        private readonly List<Page> pages = new();

        internal PageCollection(Document document)
        {
            this.document = document;
            foreach (var page in document.Pdf.Pages)
            {
                pages.Add(new Page(document, page));
            }
        }

        public int Count => pages.Count;

        public Page this[int index] => pages[CheckIndex(index) - 1];

        public void Delete(int index)
        {
            CheckIndex(index);
            document.Pdf.Pages.RemoveAt(index - 1);
            pages.RemoveAt(index - 1);
        }

        internal int IndexOf(Page page) => pages.IndexOf(page) + 1;

        /// <summary>Points every page at its counterpart in the document's current PDFsharp document.</summary>
        internal void Rebind()
        {
            for (int i = 0; i < pages.Count; i++)
            {
                pages[i].PdfPage = document.Pdf.Pages[i];
            }
        }

        private int CheckIndex(int index)
        {
            if (index < 1 || index > pages.Count)
            {
                throw new IndexOutOfRangeException($"Page {index} is outside 1 to {pages.Count}.");
            }
            return index;
        }
    }

    public sealed partial class Page
    {
        internal Page(Document document, PdfPage pdfPage)
        {
            Document = document;
            PdfPage = pdfPage;
        }

        internal Document Document { get; }

        internal PdfPage PdfPage { get; set; }

        /// <summary>The page's current number in its document, from 1.</summary>
        internal int Number => Document.Pages.IndexOf(this);

        /// <summary>The media box; with rotation considered, a page turned by 90 or 270 degrees swaps its sides.</summary>
        public Rectangle GetPageRect(bool considerRotation)
        {
            var box = PdfPage.MediaBox;
            var rectangle = new Rectangle(box.X1, box.Y1, box.X2, box.Y2);
            if (considerRotation && PdfPage.Rotate % 180 != 0)
            {
                rectangle = new Rectangle(box.Y1, box.X1, box.Y2, box.X2);
            }
            return rectangle;
        }
    }

    public sealed class Rectangle
    {
        public Rectangle(double llx, double lly, double urx, double ury)
        {
            LLX = llx;
            LLY = lly;
            URX = urx;
            URY = ury;
        }

        public double LLX { get; }

        public double LLY { get; }

        public double URX { get; }

        public double URY { get; }

        public double Width => URX - LLX;

        public double Height => URY - LLY;
    }

    public sealed class Point
    {
        public Point(double x, double y)
        {
            X = x;
            Y = y;
        }

        public double X { get; }

        public double Y { get; }
    }

    public enum HorizontalAlignment
    {
        None,
        Left,
        Center,
        Right,
    }

    public enum VerticalAlignment
    {
        None,
        Top,
        Center,
        Bottom,
    }

    public enum SaveFormat
    {
        Html,
    }

    /// <summary>Options that turn a non-PDF source into a PDF when a Document opens it.</summary>
    public abstract class LoadOptions
    {
        internal abstract MemoryStream ConvertToPdf(string filename);
    }

    /// <summary>Options that write a document in another format.</summary>
    public abstract class SaveOptions
    {
        internal abstract void Save(Document document, string outputFileName);
    }

    /// <summary>Named by PDFOfficeBack's using aliases only.</summary>
    public sealed class PageSize
    {
    }
}

namespace Aspose.Pdf.Text
{
    /// <summary>Named by PDFOfficeBack's using aliases only.</summary>
    public sealed partial class Font
    {
    }
}

namespace Aspose.Pdf.Facades
{
    /// <summary>PDFOfficeBack imports this namespace but calls nothing in it.</summary>
    internal static class FacadesNamespace
    {
    }
}
