// Part of the Aspose stand-in: writes a PDF's text as one HTML file, for Document.Save with
// SaveFormat.Html. Each page is a box of the page's size, each line placed where it stood.
using System.Globalization;
using System.Net;
using System.Text;

namespace Aspose.Pdf
{
    internal static class HtmlExport
    {
        public static void Save(Document document, string outputFileName)
        {
            var pages = PdfText.Read(document);
            var html = new StringBuilder();
            html.Append("<!DOCTYPE html>\n<html>\n<head>\n<meta charset=\"utf-8\">\n<title>")
                .Append(Encode(string.IsNullOrWhiteSpace(document.Info.Title) ? Path.GetFileNameWithoutExtension(outputFileName) : document.Info.Title))
                .Append("</title>\n<style>\n")
                .Append("body { background: #ccc; margin: 0; padding: 8pt; }\n")
                .Append(".page { position: relative; overflow: hidden; background: #fff; margin: 0 auto 8pt; }\n")
                .Append(".page p { position: absolute; margin: 0; white-space: pre; font-family: sans-serif; }\n")
                .Append("</style>\n</head>\n<body>\n");
            foreach (var page in pages)
            {
                html.Append(Invariant($"<div class=\"page\" id=\"page{page.Number}\" style=\"width: {page.Width:0.##}pt; height: {page.Height:0.##}pt\">\n"));
                foreach (var line in page.Lines)
                {
                    var fontSize = line.FontSize > 0 ? line.FontSize : 12;
                    html.Append(Invariant($"<p style=\"left: {line.Left:0.##}pt; top: {page.Height - line.Top:0.##}pt; font-size: {fontSize:0.##}pt\">"))
                        .Append(Encode(line.Text))
                        .Append("</p>\n");
                }
                html.Append("</div>\n");
            }
            html.Append("</body>\n</html>\n");
            File.WriteAllText(outputFileName, html.ToString(), new UTF8Encoding(false));
        }

        private static string Encode(string text) => WebUtility.HtmlEncode(TextLayout.Clean(text));

        private static string Invariant(FormattableString text) => text.ToString(CultureInfo.InvariantCulture);
    }
}
