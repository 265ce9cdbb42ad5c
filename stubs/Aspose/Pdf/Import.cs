// Part of the Aspose stand-in: opening EPUB and XPS files as PDF documents, and saving a PDF as XPS.
namespace Aspose.Pdf
{
    public sealed class EpubLoadOptions : LoadOptions
    {
        internal override MemoryStream ConvertToPdf(string filename) =>
            throw new NotSupportedException("Opening EPUB files is not implemented yet.");
    }

    public sealed class XpsLoadOptions : LoadOptions
    {
        internal override MemoryStream ConvertToPdf(string filename) =>
            throw new NotSupportedException("Opening XPS files is not implemented yet.");
    }

    public sealed class XpsSaveOptions : SaveOptions
    {
        public bool SaveTransparentTexts { get; set; }

        internal override void Save(Document document, string outputFileName) =>
            throw new NotSupportedException("Saving a PDF as XPS is not implemented yet.");
    }
}
