// Part of the Aspose stand-in: saving a PDF as docx, xlsx, pptx, epub and html.
namespace Aspose.Pdf
{
    public sealed class DocSaveOptions : SaveOptions
    {
        public enum DocFormat { Doc, DocX }

        public enum RecognitionMode { Textbox, Flow, EnhancedFlow }

        public DocFormat Format { get; set; }

        public bool RecognizeBullets { get; set; }

        public float RelativeHorizontalProximity { get; set; }

        public RecognitionMode Mode { get; set; } = RecognitionMode.Textbox;

        internal override void Save(Document document, string outputFileName) =>
            throw new NotSupportedException("Saving a PDF as DOCX is not implemented yet.");
    }

    public sealed class ExcelSaveOptions : SaveOptions
    {
        public enum ExcelFormat { XMLSpreadSheet2003, XLSX, CSV, XLSM, ODS }

        public enum ConversionEngines { LegacyEngine, NewEngine }

        public ExcelFormat Format { get; set; }

        public bool MinimizeTheNumberOfWorksheets { get; set; }

        public ConversionEngines ConversionEngine { get; set; }

        internal override void Save(Document document, string outputFileName) =>
            throw new NotSupportedException("Saving a PDF as XLSX is not implemented yet.");
    }

    public sealed class PptxSaveOptions : SaveOptions
    {
        internal override void Save(Document document, string outputFileName) =>
            throw new NotSupportedException("Saving a PDF as PPTX is not implemented yet.");
    }

    public sealed class EpubSaveOptions : SaveOptions
    {
        public enum RecognitionMode { PdfFlow, Flow }

        public RecognitionMode ContentRecognitionMode { get; set; }

        internal override void Save(Document document, string outputFileName) =>
            throw new NotSupportedException("Saving a PDF as EPUB is not implemented yet.");
    }

    internal static class HtmlExport
    {
        public static void Save(Document document, string outputFileName) =>
            throw new NotSupportedException("Saving a PDF as HTML is not implemented yet.");
    }
}
