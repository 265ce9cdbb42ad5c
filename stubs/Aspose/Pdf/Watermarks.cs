// Part of the Aspose stand-in: watermark artifacts written into and read from a page's content,
// and pages rendered to PNG (Aspose.Pdf.Devices). A watermark is drawn with PDFsharp between
// "/Artifact <</Type /Pagination /Subtype /Watermark>> BDC" and "EMC", so this program and other
// writers that mark watermarks that way can find and remove them; rendering hands the page to
// poppler's pdftoppm (Debian package poppler-utils).
using System.Diagnostics;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using Aspose.Pdf.Text;
using PdfSharp.Drawing;
using PdfSharp.Pdf.Advanced;

namespace Aspose.Pdf
{
    public class Artifact
    {
        public enum ArtifactSubtype { Undefined, Pagination, Layout, Page, Background, Watermark }

        internal Artifact()
        {
        }

        public ArtifactSubtype Subtype { get; internal set; }
    }

    public sealed class WatermarkArtifact : Artifact
    {
        private XImage image;
        private string imageKey;

        public WatermarkArtifact()
        {
            Subtype = ArtifactSubtype.Watermark;
        }

        public double Opacity { get; set; } = 1;

        public bool IsBackground { get; set; }

        public HorizontalAlignment ArtifactHorizontalAlignment { get; set; }

        public VerticalAlignment ArtifactVerticalAlignment { get; set; }

        /// <summary>The lower left corner of the mark in page space; when unset, the alignments place it.</summary>
        public Point Position { get; set; }

        /// <summary>Degrees counterclockwise, about the mark's centre.</summary>
        public double Rotation { get; set; }

        public string Text { get; private set; }

        public TextState TextState { get; private set; }

        /// <summary>The mark's box before rotation: at Position, or from the origin while unset.</summary>
        public Rectangle Rectangle
        {
            get
            {
                var size = MarkSize();
                double x = Position?.X ?? 0, y = Position?.Y ?? 0;
                return new Rectangle(x, y, x + size.Width, y + size.Height);
            }
        }

        /// <summary>An image file as the mark, one pixel to a point.</summary>
        public void SetImage(string imageFile)
        {
            image = XImage.FromFile(imageFile);
            imageKey = "file:" + Path.GetFullPath(imageFile);
            Text = null;
        }

        /// <summary>An image read from a stream as the mark, one pixel to a point.</summary>
        public void SetImage(Stream imageStream)
        {
            var copy = new MemoryStream();
            imageStream.CopyTo(copy);
            copy.Position = 0;
            image = XImage.FromStream(copy);
            imageKey = "bytes:" + Convert.ToHexString(SHA256.HashData(copy.ToArray()));
            Text = null;
        }

        /// <summary>One line of text as the mark, in the state's font, size and colour.</summary>
        public void SetTextAndState(string text, TextState textState)
        {
            if (string.IsNullOrEmpty(text))
            {
                throw new ArgumentException("The watermark text is empty.", nameof(text));
            }
            Text = text;
            TextState = textState ?? new TextState();
            image = null;
        }

        /// <summary>Draws the mark as a watermark artifact before or after the page's content.</summary>
        internal void Draw(Page page)
        {
            if (image == null && Text == null)
            {
                throw new InvalidOperationException("The watermark has neither an image nor text.");
            }
            var pdfPage = page.PdfPage;
            var pdf = page.Document.Pdf;
            var media = pdfPage.MediaBox;
            var size = MarkSize();
            double left, bottom;
            if (Position != null)
            {
                left = Position.X;
                bottom = Position.Y;
            }
            else
            {
                left = media.X1 + ArtifactHorizontalAlignment switch
                {
                    HorizontalAlignment.Left => 0,
                    HorizontalAlignment.Right => media.Width - size.Width,
                    _ => (media.Width - size.Width) / 2,
                };
                bottom = media.Y1 + ArtifactVerticalAlignment switch
                {
                    VerticalAlignment.Bottom => 0,
                    VerticalAlignment.Top => media.Height - size.Height,
                    _ => (media.Height - size.Height) / 2,
                };
            }
            double opacity = Math.Clamp(Opacity, 0, 1);
            // Images and text are both painted as fills, so the fill alpha is the one that counts.
            var stateName = pdfPage.Resources.AddExtGState(pdf.Internals.ExtGStateTable.GetExtGStateNonStroke(opacity, false));
            var begin = $"/Artifact <</Type /Pagination /Subtype /Watermark>> BDC\nq {stateName} gs\n";
            const string end = "Q\nEMC\n";

            if (image != null)
            {
                // The unit square of the image is scaled to the mark's size and turned about the
                // mark's centre.
                double radians = Rotation * Math.PI / 180, cos = Math.Cos(radians), sin = Math.Sin(radians);
                double centreX = left + size.Width / 2, centreY = bottom + size.Height / 2;
                var matrix = string.Join(" ", new[]
                {
                    size.Width * cos, size.Width * sin, -size.Height * sin, size.Height * cos,
                    centreX - (size.Width * cos - size.Height * sin) / 2, centreY - (size.Width * sin + size.Height * cos) / 2,
                }.Select(Number));
                var imageName = pdfPage.Resources.AddImage(page.Document.WatermarkImage(image, imageKey));
                var content = Encoding.ASCII.GetBytes(begin + $"q {matrix} cm {imageName} Do Q\n" + end);
                (IsBackground ? pdfPage.Contents.PrependContent() : pdfPage.Contents.AppendContent()).CreateStream(content);
                return;
            }

            // PDFsharp's XGraphics adds its own content stream when it is made, so the marked
            // sequence is first written as three streams in a row (begin, drawing, end), which are
            // then joined into one.
            XGraphics graphics;
            if (IsBackground)
            {
                pdfPage.Contents.PrependContent().CreateStream(Encoding.ASCII.GetBytes(end));
                graphics = XGraphics.FromPdfPage(pdfPage, XGraphicsPdfPageOptions.Prepend);
                pdfPage.Contents.PrependContent().CreateStream(Encoding.ASCII.GetBytes(begin));
            }
            else
            {
                pdfPage.Contents.AppendContent().CreateStream(Encoding.ASCII.GetBytes(begin));
                graphics = XGraphics.FromPdfPage(pdfPage, XGraphicsPdfPageOptions.Append);
                pdfPage.Contents.AppendContent().CreateStream(Encoding.ASCII.GetBytes(end));
            }
            using (graphics)
            {
                // XGraphics counts from the top left corner of the page, y downwards.
                var box = new XRect(left - media.X1, media.Y2 - bottom - size.Height, size.Width, size.Height);
                if (Rotation != 0)
                {
                    // With y downwards, a counterclockwise turn is a negative angle.
                    graphics.RotateAtTransform(-Rotation, box.Center);
                }
                // PDFsharp sets the fill alpha from the brush, which would override the
                // artifact's graphics state, so the brush carries the opacity too.
                var colour = TextState.ForegroundColor;
                var brush = new XSolidBrush(XColor.FromArgb(
                    (int)Math.Round(opacity * 255),
                    (int)Math.Round((colour?.R ?? 0) * 255),
                    (int)Math.Round((colour?.G ?? 0) * 255),
                    (int)Math.Round((colour?.B ?? 0) * 255)));
                graphics.DrawString(Text, MarkFont(), brush, box, XStringFormats.Center);
            }
            JoinStreams(pdfPage.Contents, IsBackground ? 0 : pdfPage.Contents.Elements.Count - 3);
        }

        /// <summary>A content stream number, with no "-0".</summary>
        private static string Number(double value)
        {
            var rounded = Math.Round(value, 4);
            return (rounded == 0 ? 0 : rounded).ToString(CultureInfo.InvariantCulture);
        }

        private static void JoinStreams(PdfContents contents, int first)
        {
            using var joined = new MemoryStream();
            for (int i = first; i < first + 3; i++)
            {
                joined.Write(contents.Elements.GetDictionary(i).Stream.UnfilteredValue);
                joined.WriteByte((byte)'\n');
            }
            var target = contents.Elements.GetDictionary(first);
            target.Elements.Remove("/Filter");
            target.Elements.Remove("/DecodeParms");
            target.Stream.Value = joined.ToArray();
            contents.Elements.RemoveAt(first + 2);
            contents.Elements.RemoveAt(first + 1);
        }

        private XSize MarkSize()
        {
            if (image != null)
            {
                return new XSize(image.PixelWidth, image.PixelHeight);
            }
            if (Text == null)
            {
                return new XSize(0, 0);
            }
            var measure = XGraphics.CreateMeasureContext(new XSize(1000, 1000), XGraphicsUnit.Point, XPageDirection.Downwards, null);
            return measure.MeasureString(Text, MarkFont());
        }

        private XFont MarkFont()
        {
            StubFonts.Ensure();
            var family = TextState.Font?.FamilyName ?? StubFonts.DefaultFamily;
            return new XFont(family, TextState.FontSize > 0 ? TextState.FontSize : 12);
        }
    }

    /// <summary>The artifacts marked in a page's content, numbered from 1.</summary>
    public sealed class ArtifactCollection
    {
        private readonly Page page;
        private byte[] content;
        private List<PageContent.MarkedArtifact> found;

        internal ArtifactCollection(Page page)
        {
            this.page = page;
        }

        public int Count => Found.Count;

        public Artifact this[int index] => new Artifact { Subtype = Found[CheckIndex(index) - 1].Subtype };

        /// <summary>Draws a watermark artifact on the page.</summary>
        public void Add(Artifact artifact)
        {
            if (artifact is not WatermarkArtifact watermark)
            {
                throw new ArgumentException("Only watermark artifacts can be added.", nameof(artifact));
            }
            watermark.Draw(page);
            found = null;
        }

        /// <summary>Removes the artifact's marked sequence from the page's content; the rest stays.</summary>
        public void Delete(int index)
        {
            var artifact = Found[CheckIndex(index) - 1];
            PageContent.Remove(page.PdfPage, content, artifact.Start, artifact.End);
            found = null;
        }

        private List<PageContent.MarkedArtifact> Found
        {
            get
            {
                if (found == null)
                {
                    content = PageContent.Read(page.PdfPage);
                    found = PageContent.FindArtifacts(page.PdfPage, content);
                }
                return found;
            }
        }

        private int CheckIndex(int index)
        {
            if (index < 1 || index > Found.Count)
            {
                throw new IndexOutOfRangeException($"Artifact {index} is outside 1 to {Found.Count}.");
            }
            return index;
        }
    }

    public partial class Document
    {
        private readonly Dictionary<string, PdfImage> watermarkImages = new();

        /// <summary>One image object per watermark image in the document, however many pages show it.</summary>
        internal PdfImage WatermarkImage(XImage image, string key)
        {
            if (!watermarkImages.TryGetValue(key, out var pdfImage))
            {
                pdfImage = new PdfImage(Pdf, image);
                Pdf.Internals.AddObject(pdfImage);
                watermarkImages[key] = pdfImage;
            }
            return pdfImage;
        }
    }

    public sealed partial class Page
    {
        private ArtifactCollection artifacts;

        public ArtifactCollection Artifacts => artifacts ??= new ArtifactCollection(this);
    }
}

namespace Aspose.Pdf.Devices
{
    public sealed class Resolution
    {
        public Resolution(int value)
        {
            if (value <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(value), "The resolution must be above 0.");
            }
            X = value;
            Y = value;
        }

        /// <summary>Pixels per inch across.</summary>
        public int X { get; }

        /// <summary>Pixels per inch down.</summary>
        public int Y { get; }
    }

    /// <summary>Renders a page as a PNG image with poppler's pdftoppm.</summary>
    public sealed class PngDevice
    {
        public PngDevice(Resolution resolution)
        {
            Resolution = resolution;
        }

        public Resolution Resolution { get; }

        public void Process(Page page, string outputFileName)
        {
            var start = new ProcessStartInfo("pdftoppm")
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            var number = page.Number.ToString(CultureInfo.InvariantCulture);
            foreach (var argument in new[] { "-png", "-singlefile", "-f", number, "-l", number,
                "-rx", Resolution.X.ToString(CultureInfo.InvariantCulture), "-ry", Resolution.Y.ToString(CultureInfo.InvariantCulture), "-" })
            {
                start.ArgumentList.Add(argument);
            }
            System.Diagnostics.Process renderer;
            try
            {
                renderer = System.Diagnostics.Process.Start(start);
            }
            catch (System.ComponentModel.Win32Exception exception)
            {
                throw new InvalidOperationException("Rendering pages needs pdftoppm (Debian package poppler-utils): " + exception.Message, exception);
            }
            using (renderer)
            {
                var pdf = page.Document.ToBytes();
                var png = new MemoryStream();
                var reading = renderer.StandardOutput.BaseStream.CopyToAsync(png);
                var errors = renderer.StandardError.ReadToEndAsync();
                try
                {
                    renderer.StandardInput.BaseStream.Write(pdf);
                    renderer.StandardInput.Close();
                }
                catch (IOException)
                {
                    // pdftoppm stopped reading; its exit code and message tell why.
                }
                reading.Wait();
                renderer.WaitForExit();
                if (renderer.ExitCode != 0 || png.Length == 0)
                {
                    throw new InvalidOperationException($"pdftoppm could not render page {number}: {errors.Result.Trim()}");
                }
                File.WriteAllBytes(outputFileName, png.ToArray());
            }
        }
    }
}
