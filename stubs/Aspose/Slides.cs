// Stand-in for Aspose.Slides: a .pptx presentation saved as PDF. The presentation is read with
// DocumentFormat.OpenXml; each slide becomes a page of the slide size, with the text of its shapes
// wrapped inside the shapes' boxes.
using DocumentFormat.OpenXml.Packaging;
using PdfSharp.Drawing;
using A = DocumentFormat.OpenXml.Drawing;
using P = DocumentFormat.OpenXml.Presentation;

namespace Aspose.Slides
{
    public sealed class Presentation
    {
        /// <summary>Positions and sizes in a pptx are in EMUs, 12700 to the point.</summary>
        private const double EmuPerPoint = 12700;
        private readonly string fileName;

        public Presentation(string fileName)
        {
            this.fileName = fileName;
        }

        public void Save(string fileName, Export.SaveFormat format)
        {
            using var pptx = PresentationDocument.Open(this.fileName, false);
            var part = pptx.PresentationPart ?? throw new InvalidDataException("The file holds no presentation.");
            // Without a slide size the default 4:3 slide of 10 by 7.5 inches is used.
            var size = part.Presentation?.SlideSize;
            var width = size?.Cx?.Value > 0 ? size.Cx.Value / EmuPerPoint : 720;
            var height = size?.Cy?.Value > 0 ? size.Cy.Value / EmuPerPoint : 540;

            using var writer = new TextPdfWriter();
            foreach (var slideId in part.Presentation?.SlideIdList?.Elements<P.SlideId>() ?? Enumerable.Empty<P.SlideId>())
            {
                var slide = (SlidePart)part.GetPartById(slideId.RelationshipId);
                writer.AddPage(width, height);
                var tree = slide.Slide?.CommonSlideData?.ShapeTree;
                foreach (var shape in tree?.Descendants<P.Shape>() ?? Enumerable.Empty<P.Shape>())
                {
                    DrawShape(writer, slide, shape, width, height);
                }
            }
            writer.Save(fileName);
        }

        private static void DrawShape(TextPdfWriter writer, SlidePart slide, P.Shape shape, double slideWidth, double slideHeight)
        {
            var body = shape.TextBody;
            if (body == null || string.IsNullOrWhiteSpace(body.InnerText))
            {
                return;
            }

            // A shape without its own box takes its placeholder's box from the layout or master,
            // and failing that the whole slide.
            var placeholder = shape.NonVisualShapeProperties?.ApplicationNonVisualDrawingProperties?.PlaceholderShape;
            var transform = Box(shape) ?? Inherited(slide, placeholder);
            var x = transform?.Offset?.X?.Value / EmuPerPoint ?? 0;
            var y = transform?.Offset?.Y?.Value / EmuPerPoint ?? 0;
            var width = transform?.Extents?.Cx?.Value / EmuPerPoint ?? slideWidth - x;
            var title = placeholder?.Type?.InnerText is "title" or "ctrTitle";

            // Text starts inside the default insets of 0.1 inch left and right and 0.05 inch at the top.
            var top = y + 3.6;
            foreach (var paragraph in body.Elements<A.Paragraph>())
            {
                var runs = paragraph.Elements<A.Run>().ToList();
                var sizes = runs.Select(run => run.RunProperties?.FontSize?.Value)
                    .Append(paragraph.GetFirstChild<A.EndParagraphRunProperties>()?.FontSize?.Value)
                    .Where(value => value > 0)
                    .ToList();
                // Sizes are in hundredths of a point; unset, a title is 44 points and other text 18.
                var size = sizes.Count > 0 ? sizes.Max().Value / 100.0 : title ? 44 : 18;
                var bold = runs.Count > 0 && runs.All(run => run.RunProperties?.Bold?.Value == true);
                var text = string.Concat(paragraph.Elements().Select(element => element switch
                {
                    A.Run run => run.Text?.Text ?? "",
                    A.Field field => field.Text?.Text ?? "",
                    A.Break => "\n",
                    _ => "",
                }));
                foreach (var line in writer.Wrap(text, size, bold, Math.Max(width - 14.4, 1)))
                {
                    writer.DrawText(line, x + 7.2, top + TextPdfWriter.Ascent(size), size, bold, XColors.Black);
                    top += TextPdfWriter.LineHeight(size);
                }
            }
        }

        private static A.Transform2D Box(P.Shape shape)
        {
            var transform = shape.ShapeProperties?.Transform2D;
            return transform?.Offset != null && transform.Extents != null ? transform : null;
        }

        /// <summary>The box of the layout's, else the master's, placeholder of the same index or type.</summary>
        private static A.Transform2D Inherited(SlidePart slide, P.PlaceholderShape placeholder)
        {
            if (placeholder == null)
            {
                return null;
            }
            var layout = slide.SlideLayoutPart;
            var trees = new[] { layout?.SlideLayout?.CommonSlideData?.ShapeTree, layout?.SlideMasterPart?.SlideMaster?.CommonSlideData?.ShapeTree };
            var type = PlaceholderType(placeholder);
            foreach (var tree in trees.Where(tree => tree != null))
            {
                var candidates = tree.Descendants<P.Shape>()
                    .Select(candidate => (Shape: candidate, Placeholder: candidate.NonVisualShapeProperties?.ApplicationNonVisualDrawingProperties?.PlaceholderShape))
                    .Where(candidate => candidate.Placeholder != null && Box(candidate.Shape) != null)
                    .ToList();
                var match = candidates.FirstOrDefault(candidate => placeholder.Index != null && candidate.Placeholder.Index?.Value == placeholder.Index.Value).Shape
                    ?? candidates.FirstOrDefault(candidate => PlaceholderType(candidate.Placeholder) == type).Shape;
                if (match != null)
                {
                    return Box(match);
                }
            }
            return null;
        }

        /// <summary>A placeholder's type, with a centred title counted as a title; unset, it holds an object.</summary>
        private static string PlaceholderType(P.PlaceholderShape placeholder)
        {
            var type = placeholder.Type?.InnerText ?? "obj";
            return type == "ctrTitle" ? "title" : type;
        }
    }
}

namespace Aspose.Slides.Export
{
    public enum SaveFormat { Pdf }
}
