/*
 * Stamps a watermark, either an image or one line of text, onto PDF pages through Aspose.Pdf,
 * centred once or tiled across the page. Save and the preview worker both build one Marks from the
 * settings first, which checks them and loads the image or font, and then call Apply on each page
 * they watermark. The preview worker reads JSON requests line by line and cuts each source down to
 * its first page. It watermarks that page, saves it to an intermediate PDF, renders that to a PNG
 * and answers with the request's Id and an error that is empty on success.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Text.RegularExpressions;
using Aspose.Pdf;
using Aspose.Pdf.Devices;
using Aspose.Pdf.Text;

namespace PDFOfficeBack
{
    /// <summary>
    /// Watermarks described by a settings file: an image or a line of text, centred once or tiled
    /// over every page, and the preview worker that shows the first page with its watermark.
    /// </summary>
    internal static class WatermarkEngine
    {
        /// <summary>Pixels per inch of a preview image.</summary>
        private const int PreviewResolution = 72;

        /// <summary>
        /// Shared by the settings file and the preview requests, so JSON property names match in
        /// any letter case.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

        /// <summary>The settings file as WatermarkSettings; fields it omits keep their defaults.</summary>
        public static WatermarkSettings ReadSettings(string path)
        {
            var settings = JsonSerializer.Deserialize<WatermarkSettings>(File.ReadAllText(path), JsonOptions);
            // A file whose JSON is the literal null deserializes to null, which becomes an error
            // here instead of a null return.
            return settings ?? throw new InvalidDataException($"{path} holds no watermark settings.");
        }

        /// <summary>Writes source to target with the watermark on every page.</summary>
        public static void Save(string source, string target, WatermarkSettings settings)
        {
            // Building Marks before opening the document makes bad settings, a missing image or a
            // missing font fail before the source is read.
            using var marks = new Marks(settings);
            using var document = new Document(source);
            // Aspose page indexes start at 1, so the loop runs from 1 to Count inclusive.
            for (int number = 1; number <= document.Pages.Count; number++)
            {
                marks.Apply(document.Pages[number]);
            }
            document.Save(target);
        }

        /// <summary>
        /// Answers one JSON request per line of standard input with one JSON line on standard
        /// output, until the input ends. Each request's first page, watermarked, becomes its PNG.
        /// </summary>
        public static void PreviewSession(string directory)
        {
            // The real standard output is captured before the redirection below; the inner loop
            // writes answers only to this writer.
            var answers = Console.Out;
            // Standard output carries only the answers; anything else written there goes to
            // standard error instead.
            Console.SetOut(Console.Error);
            try
            {
                PreviewSession(directory, Console.In, answers);
            }
            finally
            {
                // Restores standard output even when the loop throws, for instance when reading
                // the input fails.
                Console.SetOut(answers);
            }
        }

        /// <summary>The preview worker's loop over request lines and answer lines.</summary>
        internal static void PreviewSession(string directory, TextReader requests, TextWriter answers)
        {
            var folder = string.IsNullOrEmpty(directory) ? Path.GetTempPath() : directory;
            string line;
            while ((line = requests.ReadLine()) != null)
            {
                // Blank lines get no answer at all, so a caller must not count them as requests.
                if (string.IsNullOrWhiteSpace(line))
                {
                    continue;
                }
                // Id stays 0 when the request has none or it is not a 64-bit integer; an empty
                // error means success.
                long id = 0;
                string error = "";
                try
                {
                    using var json = JsonDocument.Parse(line);
                    // The Id is read from the raw JSON before full deserialization, so a request
                    // whose other fields fail to bind still gets its own Id in the error answer.
                    if (json.RootElement.ValueKind == JsonValueKind.Object
                        && json.RootElement.TryGetProperty("Id", out var idElement)
                        && idElement.TryGetInt64(out var parsedId))
                    {
                        id = parsedId;
                    }
                    var request = json.RootElement.Deserialize<PreviewRequest>(JsonOptions)
                        ?? throw new InvalidDataException("The preview request is empty.");
                    RenderPreview(request, folder);
                }
                catch (Exception exception)
                {
                    // An exception with an empty message reports its type name instead, because an
                    // empty Error would read as success.
                    error = string.IsNullOrEmpty(exception.Message) ? exception.GetType().Name : exception.Message;
                }
                // An answer looks like {"Id":7,"Error":""}; flushing after each line lets the
                // reader get it without waiting for later requests.
                answers.WriteLine(JsonSerializer.Serialize(new { Id = id, Error = error }));
                answers.Flush();
            }
        }

        private static void RenderPreview(PreviewRequest request, string folder)
        {
            // Checked before the settings are loaded, so a request without a target fails without
            // opening any file.
            if (string.IsNullOrEmpty(request.Output))
            {
                throw new ArgumentException("The preview request names no output file.");
            }
            // A request without Settings uses WatermarkSettings' defaults, which Marks still
            // validates.
            using var marks = new Marks(request.Settings ?? new WatermarkSettings());
            // The watermarked first page is written to an intermediate PDF, which the renderer reads.
            var intermediate = Path.Combine(folder, "WatermarkPreview" + Guid.NewGuid().ToString("N") + ".pdf");
            // The try begins only after Marks is built, and File.Delete does nothing when the
            // intermediate file was never written.
            try
            {
                using (var document = new Document(request.Source))
                {
                    // Deleting from the last page keeps page 1; a 5-page source loses pages 5, 4,
                    // 3 and 2 in that order.
                    while (document.Pages.Count > 1)
                    {
                        document.Pages.Delete(document.Pages.Count);
                    }
                    marks.Apply(document.Pages[1]);
                    document.Save(intermediate);
                }
                using var preview = new Document(intermediate);
                // A PDF point is 1/72 inch, so at 72 pixels per inch a 612 by 792 point page
                // becomes a 612 by 792 pixel PNG.
                new PngDevice(new Resolution(PreviewResolution)).Process(preview.Pages[1], request.Output);
            }
            finally
            {
                File.Delete(intermediate);
            }
        }

        /// <summary>The checked settings, with the image or font loaded, drawn onto pages.</summary>
        private sealed class Marks : IDisposable
        {
            private readonly WatermarkSettings settings;
            private readonly bool tile;
            private readonly double opacity;
            /// <summary>
            /// Set only for text marks, while image is set only for image marks; ArtifactFor tells
            /// the kinds apart by image being null.
            /// </summary>
            private readonly TextState textState;
            private readonly System.Drawing.Image image;
            /// <summary>
            /// Keyed by the scaled image's pixel size; text marks always use the key (0, 0) and so
            /// share one artifact.
            /// </summary>
            private readonly Dictionary<(int Width, int Height), WatermarkArtifact> artifacts = new();

            public Marks(WatermarkSettings settings)
            {
                this.settings = settings;
                tile = settings.Placement switch
                {
                    "center" => false,
                    "tile" => true,
                    _ => throw new ArgumentException($"Unknown watermark placement \"{settings.Placement}\"; expected \"center\" or \"tile\"."),
                };
                opacity = 1 - settings.Transparency / 100;

                if (settings.Kind == "image")
                {
                    if (string.IsNullOrEmpty(settings.ImagePath) || !File.Exists(settings.ImagePath))
                    {
                        throw new FileNotFoundException($"The watermark image \"{settings.ImagePath}\" does not exist.", settings.ImagePath);
                    }
                    // The image stays open until Dispose, since ArtifactFor reads its size and
                    // Scaled redraws it for each new page size.
                    image = System.Drawing.Image.FromFile(settings.ImagePath);
                }
                else if (settings.Kind == "text")
                {
                    if (string.IsNullOrEmpty(settings.FontPath) || !File.Exists(settings.FontPath))
                    {
                        throw new FileNotFoundException($"The watermark font \"{settings.FontPath}\" does not exist.", settings.FontPath);
                    }
                    // Refuses a face whose rights forbid embedding it.
                    var face = WatermarkSupport.WatermarkFontFile.ReadEmbeddableFace(settings.FontPath, settings.FontFaceIndex);
                    // OTTO is the sfnt version tag of OpenType fonts with CFF outlines; every
                    // other face is opened as TrueType.
                    var fontType = face.Length >= 4 && face[0] == 'O' && face[1] == 'T' && face[2] == 'T' && face[3] == 'O' ? FontTypes.OTF : FontTypes.TTF;
                    textState = new TextState(settings.FontSize)
                    {
                        Font = FontRepository.OpenFont(new MemoryStream(face), fontType),
                        ForegroundColor = ParseColor(settings.Color),
                    };
                }
                else
                {
                    throw new ArgumentException($"Unknown watermark kind \"{settings.Kind}\"; expected \"image\" or \"text\".");
                }
            }

            public void Dispose()
            {
                image?.Dispose();
            }

            public void Apply(Page page)
            {
                // The page rectangle without the page's rotation applied sets both the image's
                // scale and the tiling grid.
                var rectangle = page.GetPageRect(false);
                var artifact = ArtifactFor(rectangle);
                if (!tile)
                {
                    // The cached artifact may still hold a tile position from an earlier page, so
                    // it is cleared and the centre alignments place the mark.
                    artifact.Position = null;
                    page.Artifacts.Add(artifact);
                    return;
                }
                // The same artifact object is added once per tile, with its Position changed
                // before each Add.
                foreach (var position in TilePositions(rectangle, artifact.Rectangle))
                {
                    artifact.Position = position;
                    page.Artifacts.Add(artifact);
                }
            }

            /// <summary>
            /// Lower left corners of marks whose centres lie on a grid through the page's centre,
            /// one turned mark's extent plus Spacing apart, covering the page.
            /// </summary>
            private IEnumerable<Point> TilePositions(Rectangle page, Rectangle mark)
            {
                double radians = settings.Angle * Math.PI / 180;
                double cos = Math.Abs(Math.Cos(radians)), sin = Math.Abs(Math.Sin(radians));
                // Extents of the mark's bounding box once turned by Angle; a 200 by 50 mark at 90
                // degrees has extentX 50 and extentY 200.
                double extentX = mark.Width * cos + mark.Height * sin;
                double extentY = mark.Width * sin + mark.Height * cos;
                double stepX = extentX + settings.Spacing, stepY = extentY + settings.Spacing;
                // Enough steps from the centre to pass each page edge; with Spacing 20 on a 600 by
                // 800 page, that mark gives stepX 70, columns ceil(325/70) = 5, stepY 220, rows
                // ceil(500/220) = 3.
                int columns = (int)Math.Ceiling((page.Width + extentX) / 2 / stepX);
                int rows = (int)Math.Ceiling((page.Height + extentY) / 2 / stepY);
                for (int row = -rows; row <= rows; row++)
                {
                    for (int column = -columns; column <= columns; column++)
                    {
                        double x = page.Width / 2 + column * stepX, y = page.Height / 2 + row * stepY;
                        // Keeps only marks that overlap the page: column 5 centres at x 650, and
                        // its left edge 625 lies past 600, so it is dropped, while column 4 at 580
                        // stays.
                        if (x + extentX / 2 > 0 && x - extentX / 2 < page.Width && y + extentY / 2 > 0 && y - extentY / 2 < page.Height)
                        {
                            // The grid point is the mark's centre, so half its unturned size is
                            // taken off to get the lower left corner.
                            yield return new Point(x - mark.Width / 2, y - mark.Height / 2);
                        }
                    }
                }
            }

            /// <summary>
            /// The artifact for a page of this size; an image larger than the page is scaled down
            /// to fit it, keeping its aspect ratio.
            /// </summary>
            private WatermarkArtifact ArtifactFor(Rectangle page)
            {
                int width = 0, height = 0;
                if (image != null)
                {
                    // The scale never exceeds 1, so small images keep their size; 1200 by 600
                    // pixels on a 600 by 800 page gives min(0.5, 1.33) = 0.5, hence 600 by 300.
                    double scale = Math.Min(1, Math.Min(page.Width / image.Width, page.Height / image.Height));
                    // At least one pixel each way, since truncating a tiny scaled size could give
                    // zero.
                    width = Math.Max(1, (int)(image.Width * scale));
                    height = Math.Max(1, (int)(image.Height * scale));
                }
                if (artifacts.TryGetValue((width, height), out var artifact))
                {
                    return artifact;
                }
                artifact = new WatermarkArtifact
                {
                    Opacity = opacity,
                    Rotation = settings.Angle,
                    IsBackground = false,
                    ArtifactHorizontalAlignment = HorizontalAlignment.Center,
                    ArtifactVerticalAlignment = VerticalAlignment.Center,
                };
                if (image == null)
                {
                    artifact.SetTextAndState(settings.Text, textState);
                }
                else if (width == image.Width && height == image.Height)
                {
                    // An image that needs no scaling is taken straight from its file rather than
                    // re-encoded.
                    artifact.SetImage(settings.ImagePath);
                }
                else
                {
                    artifact.SetImage(Scaled(width, height));
                }
                artifacts[(width, height)] = artifact;
                return artifact;
            }

            private MemoryStream Scaled(int width, int height)
            {
                // The bitmap is disposed on return; only the encoded PNG in the stream leaves this
                // method.
                using var scaled = new System.Drawing.Bitmap(width, height);
                using (var graphics = System.Drawing.Graphics.FromImage(scaled))
                {
                    graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
                    // SourceCopy keeps the image's transparency instead of blending it.
                    graphics.CompositingMode = CompositingMode.SourceCopy;
                    graphics.DrawImage(image, 0, 0, width, height);
                }
                var png = new MemoryStream();
                scaled.Save(png, ImageFormat.Png);
                // Rewound so the artifact reads the PNG from its first byte.
                png.Position = 0;
                return png;
            }

            /// <summary>"#RRGGBB" as a colour.</summary>
            private static Color ParseColor(string text)
            {
                if (text == null || !Regex.IsMatch(text, "^#[0-9A-Fa-f]{6}$"))
                {
                    throw new ArgumentException($"Watermark colour \"{text}\" is not #RRGGBB.");
                }
                // The pattern guarantees six hex digits, so the parse succeeds within 24 bits;
                // #FF8000 gives 1, 128/255 ≈ 0.502 and 0 for red, green and blue.
                int rgb = int.Parse(text.AsSpan(1), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
                return Color.FromRgb((rgb >> 16) / 255.0, ((rgb >> 8) & 0xFF) / 255.0, (rgb & 0xFF) / 255.0);
            }
        }
    }
}
