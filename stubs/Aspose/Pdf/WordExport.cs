// Part of the Aspose stand-in: writes a PDF's text as a Word document (DocumentFormat.OpenXml),
// for DocSaveOptions. Each page's paragraphs in order, a page break between pages.
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using W = DocumentFormat.OpenXml.Wordprocessing;

namespace Aspose.Pdf
{
    internal static class WordExport
    {
        public static void Save(List<PdfPageText> pages, bool flow, string outputFileName)
        {
            using var package = WordprocessingDocument.Create(outputFileName, WordprocessingDocumentType.Document);
            var body = new W.Body();
            for (int i = 0; i < pages.Count; i++)
            {
                if (i > 0)
                {
                    body.Append(new W.Paragraph(new W.Run(new W.Break { Type = W.BreakValues.Page })));
                }
                foreach (var block in TextLayout.Blocks(pages[i], flow))
                {
                    var halfPoints = (int)Math.Round(TextLayout.FontSize(block) * 2);
                    body.Append(new W.Paragraph(new W.Run(
                        new W.RunProperties(new W.FontSize { Val = halfPoints.ToString() }),
                        new W.Text(TextLayout.Text(block)) { Space = SpaceProcessingModeValues.Preserve })));
                }
            }

            // The section takes the first page's size (in twentieths of a point).
            var first = pages.FirstOrDefault();
            body.Append(new W.SectionProperties(
                new W.PageSize
                {
                    Width = (UInt32Value)(uint)Math.Round((first?.Width ?? 612) * 20),
                    Height = (UInt32Value)(uint)Math.Round((first?.Height ?? 792) * 20),
                },
                new W.PageMargin { Top = 1440, Bottom = 1440, Left = 1440U, Right = 1440U }));

            package.AddMainDocumentPart().Document = new W.Document(body);
        }
    }
}
