// Stand-in for Aspose.Words: a .docx document saved as PDF.
namespace Aspose.Words
{
    public enum SaveFormat { Pdf }

    public sealed class Document
    {
        private readonly string fileName;

        public Document(string fileName)
        {
            this.fileName = fileName;
        }

        public void Save(string fileName, SaveFormat format) =>
            throw new NotSupportedException("Saving Word documents as PDF is not implemented yet.");
    }

    /// <summary>Named by PDFOfficeBack's using aliases only.</summary>
    public sealed class Range
    {
    }
}
