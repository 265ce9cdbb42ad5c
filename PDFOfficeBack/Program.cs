/*
 * A command-line converter: Main reads a command name, source and target paths, and optional
 * page-range or option arguments, runs one static conversion, and returns 0 on success or -1 after
 * printing a message. Licenses for the PDF, Words, Cells and Slides libraries are registered
 * before any command runs. Conversions from PDF load the file, trim it in place to the requested
 * pages with SelectPageFromPdfDocument, then save with format-specific options. Word documents go
 * to PDF through Word automation first and through Aspose.Words if that fails. Exceptions from any
 * command are caught in Main and printed as "Error: " plus the message.
 */
using Aspose.Cells;
using Aspose.Pdf;
using Aspose.Pdf.Devices;
using Aspose.Pdf.Facades;
using Aspose.Pdf.Optimization;
using Aspose.Slides;
using Aspose.Slides.Export;
using Aspose.Words;
using Microsoft.Office.Interop.Word;
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Document = Aspose.Pdf.Document;
using PageSize = Aspose.Pdf.PageSize;
using License = Aspose.Pdf.License;
using SaveOptions = Aspose.Pdf.SaveOptions;
using Font = Aspose.Pdf.Text.Font;
using Range = Aspose.Words.Range;
using GraphicsUnit = System.Drawing.GraphicsUnit;
using LoadOptions = Aspose.Pdf.LoadOptions;

namespace PDFOfficeBack
{
    class Program
    {
        /// <summary>
        /// Registers the same license file, given by relative name, with each of the four
        /// libraries. Main calls this first, before any document is opened.
        /// </summary>
        public static void SetLicenseUsingEmbeddedResource()
        {

            License Aslicense = new License();
            Aslicense.SetLicense(@"Aspose.Total.lic");
            Aspose.Words.License Wordslicense = new Aspose.Words.License();
            Wordslicense.SetLicense(@"Aspose.Total.lic");
            Aspose.Cells.License Cellslicense = new Aspose.Cells.License();
            Cellslicense.SetLicense(@"Aspose.Total.lic");
            Aspose.Slides.License Slideslicense = new Aspose.Slides.License();
            Slideslicense.SetLicense(@"Aspose.Total.lic");
        }

        /// <summary>
        /// Trims the document in place so that only the pages from nStartIndex to nEndIndex remain.
        /// Both indices are 1-based and inclusive. Callers then save the trimmed document.
        /// </summary>
        public static void SelectPageFromPdfDocument(Document document, int nStartIndex, int nEndIndex)
        {
            // An end index of -1, Main's default, means through the last page. An invalid range
            // returns without touching the document, so the whole file is converted.
            if (nEndIndex == -1)
            {
                nEndIndex = document.Pages.Count;
            }
            if (nStartIndex < 1 || nStartIndex > document.Pages.Count || nEndIndex < 1 || nEndIndex > document.Pages.Count || nStartIndex > nEndIndex)
            {
                return;
            }

            // Trailing pages are deleted from the end first, so the numbers of the pages being
            // kept do not shift. With 10 pages and a range of 3..6, pages 10, 9, 8 and 7 are
            // deleted, leaving 6 pages.
            for (int i = document.Pages.Count; i > nEndIndex; i--)
            {
                document.Pages.Delete(i);
            }

            // Deleting page 1 (nStartIndex - 1) times then removes the leading pages. For 3..6 it
            // deletes page 1 twice, so the original pages 3–6 become pages 1–4. Reversing the two
            // loops would renumber pages before nEndIndex is applied.
            for (int i = 1; i < nStartIndex; i++)
            {
                document.Pages.Delete(1);
            }
        }

        /// <summary>
        /// easy2edit selects Flow recognition. Otherwise the library's default mode is used.
        /// </summary>
        public static void PDFToDOCX(String srcFile, int nStartIndex, int nEndIndex, String desFile, bool easy2edit)
        {
            // Opens the PDF with an empty password.
            Document document = new Document(srcFile, "");

            SelectPageFromPdfDocument(document, nStartIndex, nEndIndex);

            DocSaveOptions doc_save_options = new DocSaveOptions();
            doc_save_options.Format = DocSaveOptions.DocFormat.DocX;
            doc_save_options.RecognizeBullets = true;
            doc_save_options.RelativeHorizontalProximity = 2.5f;
            if (easy2edit)
            {
                doc_save_options.Mode = DocSaveOptions.RecognitionMode.Flow;
            }
            // If the save throws, it is retried once with a different recognition mode. A second
            // failure propagates to Main.
            try
            {
                document.Save(desFile, doc_save_options);
            }
            catch (Exception ex)
            {
                // Flow switches to Textbox, and any other mode, including the default used when
                // easy2edit is false, switches to Flow.
                if (doc_save_options.Mode == DocSaveOptions.RecognitionMode.Flow)
                {
                    doc_save_options.Mode = DocSaveOptions.RecognitionMode.Textbox;
                }
                else
                {
                    doc_save_options.Mode = DocSaveOptions.RecognitionMode.Flow;
                }
                document.Save(desFile, doc_save_options);
            }
        }

        /// <summary>
        /// Main passes true for "PDFtoXLSX" and false for "PDFtoXLSXMultiPage". The flag decides
        /// whether the converter minimises the number of worksheets.
        /// </summary>
        public static void PDFtoXLSX(String srcFile, int nStartIndex, int nEndIndex, String desFile, bool bSinglePage)
        {
            String strPassword = "";
            Document pdfDocument = new Document(srcFile, strPassword);

            SelectPageFromPdfDocument(pdfDocument, nStartIndex, nEndIndex);

            ExcelSaveOptions excelSaveOption = new ExcelSaveOptions();
            excelSaveOption.Format = ExcelSaveOptions.ExcelFormat.XLSX;
            excelSaveOption.MinimizeTheNumberOfWorksheets = bSinglePage;
            excelSaveOption.ConversionEngine = ExcelSaveOptions.ConversionEngines.NewEngine;
            pdfDocument.Save(desFile, excelSaveOption);
        }

        /// <summary>
        /// Saves the selected pages as a presentation with default options.
        /// </summary>
        public static void PDFToPPTX(String srcFile, int nStartIndex, int nEndIndex, String desFile)
        {
            Document document = new Document(srcFile, "");

            SelectPageFromPdfDocument(document, nStartIndex, nEndIndex);

            PptxSaveOptions pptxOptions = new PptxSaveOptions();
            document.Save(desFile, pptxOptions);

        }

        public static void PDFToEPub(String srcFile, int nStartIndex, int nEndIndex, String desFile)
        {
            Document document = new Document(srcFile, "");

            SelectPageFromPdfDocument(document, nStartIndex, nEndIndex);

            EpubSaveOptions eps = new EpubSaveOptions();
            eps.ContentRecognitionMode = EpubSaveOptions.RecognitionMode.Flow;

            // Fixed placeholder metadata is written into the output book.
            document.Info.Title = "title";
            document.Info.Author = "author";
            document.Info.Subject = "subject";

            document.Save(desFile, eps);

            FileInfo info = new FileInfo(desFile);

            // A flow-mode result under 10240 bytes is deleted and regenerated with PdfFlow
            // recognition. The second result is kept whatever its size.
            if (info.Length < 10240)
            {
                File.Delete(desFile);
                eps.ContentRecognitionMode = EpubSaveOptions.RecognitionMode.PdfFlow;
                document.Save(desFile, eps);
            }

        }

        /// <summary>
        /// Saves the selected pages as HTML with the library's default settings.
        /// </summary>
        public static void PDFToHtml(String srcFile, int nStartIndex, int nEndIndex, String desFile)
        {
            Document document = new Document(srcFile, "");

            SelectPageFromPdfDocument(document, nStartIndex, nEndIndex);

            document.Save(desFile, Aspose.Pdf.SaveFormat.Html);
        }

        /// <summary>
        /// Returns true only when Word has opened the source and written the PDF. Every failure
        /// path returns false, so DocxToPDF can fall back to another converter.
        /// </summary>
        public static Boolean convertUseOffice(String srcFilePath, String desFilePath)
        {
            Microsoft.Office.Interop.Word.Document doc = null;
            try
            {
                // Creates the COM object for the given CLSID and casts it to Word's Application
                // interface.
                var wordApplication = (Microsoft.Office.Interop.Word.Application)Activator.CreateInstance(Type.GetTypeFromCLSID(new Guid("000209FF-0000-0000-C000-000000000046")));
                if (wordApplication == null)
                {
                    return false;
                }
                object format = WdOpenFormat.wdOpenFormatAuto;

                // Opens the source without conversion prompts, read-only, not added to recent
                // files, with its format auto-detected and the window invisible.
                doc = wordApplication.Documents.Open(srcFilePath, false, true, false, "", "", true, "", "", format, null, false);
                if (doc == null)
                {
                    return false;
                }

                object saveFormat = WdSaveFormat.wdFormatPDF;

                doc.SaveAs2(desFilePath, saveFormat, false, "", false, "", false, false, false, true);
                // The document is closed without saving, so the source file is left unchanged.
                object saveOption = WdSaveOptions.wdDoNotSaveChanges;
                doc.Close(ref saveOption, Type.Missing, Type.Missing);
                return true;
            }
            catch (Exception ex)
            {
                // If the failure happened after the document opened, it is closed without saving
                // before false is returned.
                if (doc != null)
                {
                    object saveOption = WdSaveOptions.wdDoNotSaveChanges;
                    doc.Close(ref saveOption, Type.Missing, Type.Missing);
                }
                return false;
            }
        }

        public static void DocxToPDF(String srcFilePath, String desFilePath)
        {
            if (convertUseOffice(srcFilePath, desFilePath))
            {
                return;
            }

            // Reached only when Word automation was unavailable or failed.
            new Aspose.Words.Document(srcFilePath).Save(desFilePath, Aspose.Words.SaveFormat.Pdf);
        }

        public static void PPTXToPDF(String srcFilePath, String desFilePath)
        {
            new Presentation(srcFilePath).Save(desFilePath, Aspose.Slides.Export.SaveFormat.Pdf);
        }

        public static void XLSXToPDF(String srcFilePath, String desFilePath)
        {
            new Workbook(srcFilePath).Save(desFilePath, Aspose.Cells.SaveFormat.Pdf);
        }

        /// <summary>
        /// Rewrites the PDF to be smaller. Shared streams are linked, unused objects and streams
        /// are removed, private info is stripped, images are recompressed and downsampled, and
        /// embedded fonts are subset.
        /// </summary>
        public static void OptimizeFileSize(String srcFile, String targetFilePath, int zipLevel)
        {
            Document pdfDocument = new Document(srcFile, "");

            OptimizationOptions opi = new OptimizationOptions();

            opi.LinkDuplcateStreams = true;
            opi.RemoveUnusedObjects = true;
            opi.RemoveUnusedStreams = true;
            opi.RemovePrivateInfo = true;

            // Images above 144 dpi are resized down. The property name is spelled as the library
            // defines it.
            opi.MaxResoultion = 144;
            opi.ImageCompressionOptions.CompressImages = true;
            opi.ImageCompressionOptions.ResizeImages = true;
            // zipLevel 0 gives JPEG quality 85 and 2 gives 50. Any other value gives 75; Main
            // passes only 1 here.
            if (zipLevel == 0)
            {
                opi.ImageCompressionOptions.ImageQuality = 85;
            }
            else if (zipLevel == 2)
            {
                opi.ImageCompressionOptions.ImageQuality = 50;
            }
            else
            {
                opi.ImageCompressionOptions.ImageQuality = 75;
            }

            pdfDocument.OptimizeResources(opi);

            // Font subsetting runs after resource optimization and touches only fonts that are
            // already embedded.
            pdfDocument.FontUtilities.SubsetFonts(FontSubsetStrategy.SubsetEmbeddedFontsOnly);
            pdfDocument.Save(targetFilePath);
        }

        /// <summary>
        /// Scales the image to exactly width × height on a new bitmap and writes it as PNG to
        /// full_path, replacing any existing file. The aspect ratio is whatever the caller's sizes
        /// give.
        /// </summary>
        public static void resize_image(System.Drawing.Image image, int width, int height, string full_path)
        {
            using var destImage = new Bitmap(width, height);

            using (var graphics = Graphics.FromImage(destImage))
            {
                graphics.CompositingQuality = CompositingQuality.HighSpeed;
                graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
                // SourceCopy overwrites destination pixels, including alpha, instead of blending
                // them, so transparent areas of the watermark stay transparent.
                graphics.CompositingMode = CompositingMode.SourceCopy;
                graphics.DrawImage(image, 0, 0, width, height);
                using (var stream = File.Open(full_path, FileMode.Create))
                {
                    var encoder_param = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, (byte)75);
                    var encoder_params = new EncoderParameters(1);
                    encoder_params.Param[0] = encoder_param;

                    // Next few lines is logic to pick the output file encoding
                    var codecInfo = ImageCodecInfo.GetImageEncoders().FirstOrDefault(codec => codec.FormatID == ImageFormat.Png.Guid);

                    destImage.Save(stream, codecInfo, encoder_params);
                }
            }
        }

        /// <summary>
        /// Fits a watermark rectangle inside a page rectangle, keeping its aspect ratio. The
        /// dimension with the larger overflow ratio is set equal to the target. Example: 1200×600
        /// into 600×800 gives ratios 2.0 &gt; 0.75, so the result is 600×300. Example: 400×1600
        /// into 600×800 gives 0.667 &lt; 2.0, so the height is 800 and the width is (int)(400 /
        /// 2.0) = 200. Results are truncated toward zero.
        /// </summary>
        public static void calc_size(int water_width, int water_height, int pdf_width, int pdf_height, ref int result_width, ref int result_height)
        {
            double wwidth = water_width;
            double twidth = pdf_width;
            double wheight = water_height;
            double theight = pdf_height;
            if (wwidth / twidth > wheight / theight) //water wide, need resize water width to target width
            {
                result_width = pdf_width;
                result_height = (int)(water_height / (wwidth / twidth));
            }
            else //need resize water height to target height
            {
                result_height = pdf_height;
                result_width = (int)(water_width / (wheight / theight));
            }
        }

        /// <summary>
        /// Returns the MD5 of the UTF-8 bytes as 32 lowercase hex characters. Here it only builds
        /// temporary file names.
        /// </summary>
        public static string GetMD5(string encypStr)
        {
            System.Security.Cryptography.MD5CryptoServiceProvider cryptoServiceProvider = new System.Security.Cryptography.MD5CryptoServiceProvider();
            //Convert string to bytes
            byte[] bytValue = System.Text.Encoding.GetEncoding("utf-8").GetBytes(encypStr);
            byte[] bytHash = cryptoServiceProvider.ComputeHash(bytValue);
            cryptoServiceProvider.Clear();

            //return string
            return BitConverter.ToString(bytHash).Replace("-", "").ToLower();
        }

        /// <summary>
        /// Stamps watermark_file on every page as a non-background artifact with the given opacity
        /// in percent. Images larger than the page are first shrunk into temporary PNGs.
        /// </summary>
        public static void AddMask2PdfDocument(String srcFile, String targetFilePath, int iOpacity, String watermark_file)
        {
            // Values outside 0–100 fall back to 10. Main already rejects such values before
            // calling.
            if (iOpacity < 0 || iOpacity > 100)
            {
                iOpacity = 10;
            }

            // Converts percent to a 0–1 fraction, e.g. 30 becomes 0.3.
            double innerOpacity = ((double)iOpacity) / 100;

            Document document = new Document(srcFile, "");

            using System.Drawing.Image image = System.Drawing.Image.FromFile(watermark_file);
            int image_width = image.Width;
            int image_height = image.Height;
            var tempfiles = new System.Collections.Generic.List<string>();

            for (int pageCount = 1; pageCount <= document.Pages.Count; pageCount++)
            {
                // Page size with rotation ignored, truncated to whole units below.
                Aspose.Pdf.Rectangle rectangle = document.Pages[pageCount].GetPageRect(false);
                int pdf_width, pdf_height;
                pdf_width = (int)rectangle.Width;
                pdf_height = (int)rectangle.Height;
                // An image that exceeds the page in either dimension gets a scaled copy, centred
                // by alignment. Smaller images are placed at an explicit position computed below.
                if ((image_width > pdf_width) || (image_height > pdf_height))
                {
                    int result_width = 0, result_height = 0;
                    calc_size(image_width, image_height, pdf_width, pdf_height, ref result_width, ref result_height);
                    // The name hashes the target path plus the current UTC file time, so runs that
                    // overlap or repeat write to different temporary files. They are deleted once
                    // the document is saved.
                    string tempfile = string.Format("{0}\\CalriTraWaterMark{1}.png", Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), GetMD5(targetFilePath + DateTime.Now.ToFileTimeUtc().ToString()));

                    // The scaled copy is written to the temporary PNG that the artifact then loads
                    // by path.
                    resize_image(image, result_width, result_height, tempfile);
                    tempfiles.Add(tempfile);
                    WatermarkArtifact artifact = new WatermarkArtifact();
                    artifact.SetImage(tempfile);
                    artifact.Opacity = innerOpacity;
                    artifact.IsBackground = false;
                    artifact.ArtifactHorizontalAlignment = Aspose.Pdf.HorizontalAlignment.Center;
                    artifact.ArtifactVerticalAlignment = Aspose.Pdf.VerticalAlignment.Center;
                    document.Pages[pageCount].Artifacts.Add(artifact);
                }
                else
                {
                    WatermarkArtifact artifact = new WatermarkArtifact();
                    artifact.SetImage(watermark_file);
                    artifact.Opacity = innerOpacity;
                    artifact.IsBackground = false;

                    // Offsets that centre the image. On a 600×800 page a 200×100 image starts at
                    // (200, 350). Integer division drops half units.
                    int startX = (pdf_width - image_width) / 2;
                    int startY = (pdf_height - image_height) / 2;
                    Aspose.Pdf.Point point = new Aspose.Pdf.Point(startX, startY);
                    artifact.Position = point;
                    document.Pages[pageCount].Artifacts.Add(artifact);
                }
            }
            document.Save(targetFilePath);
            // Temporary PNGs are removed only after the document has been written.
            tempfiles.ForEach(File.Delete);
        }

        /// <summary>
        /// Removes every artifact with the Watermark subtype from every page and keeps all other
        /// artifacts.
        /// </summary>
        public static void RemoveMaskFromPDFDocument(String srcFile, String targetFilePath)
        {
            Document document = new Document(srcFile);

            for (int pageCount = 1; pageCount <= document.Pages.Count; pageCount++)
            {
                for (int index = 1; index <= document.Pages[pageCount].Artifacts.Count; index++)
                {
                    if (document.Pages[pageCount].Artifacts[index].Subtype == Artifact.ArtifactSubtype.Watermark)
                    {
                        document.Pages[pageCount].Artifacts.Delete(index);
                        // Deleting shifts later artifacts down one place, so the index is stepped
                        // back. This rechecks the artifact that moved into the current slot. With
                        // watermarks at 1 and 2, deleting 1 sets the index to 0, the loop raises
                        // it to 1, and the former artifact 2 is then removed too.
                        index--;
                    }
                }
            }

            document.Save(targetFilePath);
        }

        /// <summary>
        /// Loads an EPUB as a PDF document, trims it to the page range and saves it as PDF with its
        /// title, author and subject cleared.
        /// </summary>
        public static void EPubToPDF(String srcFile, String targetFilePath, int nStartIndex, int nEndIndex)
        {
            EpubLoadOptions loadOptions = new EpubLoadOptions();

            Document document = new Document(srcFile, loadOptions);

            SelectPageFromPdfDocument(document, nStartIndex, nEndIndex);

            document.Info.Title = "";
            document.Info.Author = "";
            document.Info.Subject = "";

            document.Save(targetFilePath);
        }

        /// <summary>
        /// PDF sources open with an empty password, and anything else opens with XPS load options.
        /// </summary>
        static Document OpenXpsConversionSource(String sourcePath, Boolean sourceIsPdf)
        {
            return sourceIsPdf
                ? new Document(sourcePath, "")
                : new Document(sourcePath, new XpsLoadOptions());
        }

        /// <summary>
        /// Prints the page count as plain invariant-culture digits for the calling process to read.
        /// Extensions are compared case-insensitively, so ".PDF" counts as PDF and every other
        /// extension is treated as XPS.
        /// </summary>
        static void WriteXpsConversionPageCount(String sourcePath)
        {
            var sourceIsPdf = string.Equals(Path.GetExtension(sourcePath), ".pdf", StringComparison.OrdinalIgnoreCase);
            using (var document = OpenXpsConversionSource(sourcePath, sourceIsPdf))
            {
                Console.WriteLine(document.Pages.Count.ToString(System.Globalization.CultureInfo.InvariantCulture));
            }
        }

        /// <summary>
        /// Converts PDF to XPS when sourceIsPdf is true and XPS to PDF otherwise. Unlike the other
        /// conversions, an out-of-range page selection throws here instead of converting the whole
        /// file.
        /// </summary>
        static void ConvertXpsDocument(String sourcePath, String targetPath, Boolean sourceIsPdf, int startPage, int endPage, Boolean? preserveTransparentText)
        {
            using (var document = OpenXpsConversionSource(sourcePath, sourceIsPdf))
            {
                var pageCount = document.Pages.Count;
                if (endPage == -1)
                {
                    endPage = pageCount;
                }

                // Example: with 5 pages, start 2 and end -1 becomes 2..5 and passes, while end 7
                // throws with "Select pages within 1–5.". Main catches the exception and prints
                // it.
                if (startPage < 1 || startPage > endPage || endPage > pageCount)
                {
                    throw new ArgumentOutOfRangeException(
                        "endPage",
                        string.Format("Select pages within 1–{0}.", pageCount));
                }

                // The range is already validated, so the trimming always takes effect.
                SelectPageFromPdfDocument(document, startPage, endPage);

                if (sourceIsPdf)
                {
                    var saveOptions = new XpsSaveOptions();
                    // SaveTransparentTexts is set only when the caller gave an explicit value.
                    // Otherwise the library default stands.
                    if (preserveTransparentText.HasValue)
                    {
                        saveOptions.SaveTransparentTexts = preserveTransparentText.Value;
                    }

                    document.Save(targetPath, saveOptions);
                }
                else
                {
                    // In the XPS-to-PDF direction, title, author and subject are cleared before a
                    // default PDF save.
                    document.Info.Title = "";
                    document.Info.Author = "";
                    document.Info.Subject = "";
                    document.Save(targetPath);
                }
            }
        }

        static int Main(string[] args)
        {
            try
            {
                SetLicenseUsingEmbeddedResource();

                // Commands that take fewer than three arguments are matched before the
                // three-argument minimum below.
                if (args.Length == 2 && args[0] == "GetXpsConversionPageCount")
                {
                    WriteXpsConversionPageCount(args[1]);
                    return 0;
                }

                if ((args.Length == 1 || args.Length == 2) && args[0] == "WatermarkPreviewSession")
                {
                    // The optional second argument is passed through, or null when absent.
                    WatermarkEngine.PreviewSession(args.Length == 2 ? args[1] : null);
                    return 0;
                }

                // Arguments are source, target and settings path. The settings must describe a
                // text watermark.
                if (args.Length == 4 && args[0] == "AddTextWaterMark")
                {
                    var configuration = WatermarkEngine.ReadSettings(args[3]);
                    if (configuration.Kind != "text")
                    {
                        throw new ArgumentException("Expected text watermark.");
                    }
                    WatermarkEngine.Save(args[1], args[2], configuration);
                    return 0;
                }

                if (args.Length < 3)
                {
                    Console.WriteLine("params num below 3");
                    return -1;
                }

                String cmd_type = args[0];
                String srcFile = args[1];
                String desFile = args[2];
                if (cmd_type == "OptimizeFileSize")
                {
                    int zipLevel = 0; //0 best  1 normal  2 better size

                    if (args.Length >= 4)
                    {
                        // A zip level that is not 0, 1 or 2 is rejected. Arguments beyond the
                        // fourth are ignored.
                        if (!(int.TryParse(args[3], out zipLevel)) || zipLevel < 0 || zipLevel > 2)
                        {
                            Console.WriteLine("Invalid zip level");
                            return -1;
                        }
                    }

                    OptimizeFileSize(srcFile, desFile, zipLevel);
                    return 0;
                }
                else if (cmd_type == "AddWaterMark")
                {
                    // AddWaterMark needs an opacity and an image path after the source and target.
                    if (args.Length < 5)
                    {
                        Console.WriteLine("arguments length error");
                        return -1;
                    }
                    int nOpacity = 10;
                    if (!int.TryParse(args[3], out nOpacity) || nOpacity < 0 || nOpacity > 100)
                    {
                        Console.WriteLine("Invalid nOpacity");
                        return -1;
                    }
                    String watermark_file = args[4];
                    // A sixth argument names a settings file, whose kind, image and transparency
                    // are then overridden. Transparency is the complement of opacity: opacity 30
                    // gives 70.
                    if (args.Length >= 6)
                    {
                        var configuration = WatermarkEngine.ReadSettings(args[5]);
                        configuration.Kind = "image";
                        configuration.ImagePath = watermark_file;
                        configuration.Transparency = 100 - nOpacity;
                        WatermarkEngine.Save(srcFile, desFile, configuration);
                    }
                    else
                    {
                        AddMask2PdfDocument(srcFile, desFile, nOpacity, watermark_file);
                    }
                    return 0;
                }

                // These defaults select the whole document.
                int nStartIndex = 1;//start page index
                int nEndIndex = -1;//last page index

                if (args.Length >= 4)
                {
                    // Only the lower bound is checked here. Too large a start is later ignored by
                    // SelectPageFromPdfDocument or rejected by ConvertXpsDocument.
                    if (!int.TryParse(args[3], out nStartIndex) || nStartIndex < 1)
                    {
                        Console.WriteLine("Invalid start page index");
                        return -1;
                    }
                }

                if (args.Length >= 5)
                {
                    if (!int.TryParse(args[4], out nEndIndex))
                    {
                        Console.WriteLine("Invalid end page index");
                        return -1;
                    }
                }

                // Any end index below the start, other than -1, is rejected. With start 1, ends of
                // 0 or -5 both fail here.
                if (nEndIndex < nStartIndex && nEndIndex != -1)
                {
                    Console.WriteLine("End page index must be greater than or equal to start page index");
                    return -1;
                }

                if (cmd_type == "PDFToDOCX")
                {
                    PDFToDOCX(srcFile, nStartIndex, nEndIndex, desFile, true);
                }
                else if (cmd_type == "PDFToDOCXNoEdit")
                {
                    PDFToDOCX(srcFile, nStartIndex, nEndIndex, desFile, false);
                }
                else if (cmd_type == "PDFtoXLSXMultiPage")
                {
                    PDFtoXLSX(srcFile, nStartIndex, nEndIndex, desFile, false);
                }
                else if (cmd_type == "PDFtoXLSX")
                {
                    PDFtoXLSX(srcFile, nStartIndex, nEndIndex, desFile, true);
                }
                else if (cmd_type == "ExtractPdfTables" || cmd_type == "ExtractPdfCsvTables")
                {
                    // Both command names call the same table extraction with the page range.
                    PdfCsvTables.WriteToJson(srcFile, desFile, nStartIndex, nEndIndex);
                }
                else if (cmd_type == "WritePdfTablesWorkbook")
                {
                    // This command and the Office-to-PDF and RemoveWaterMark commands below ignore
                    // the page range, though it is still parsed and validated.
                    PdfCsvTables.WriteWorkbook(srcFile, desFile);
                }
                else if (cmd_type == "PDFToPPTX")
                {
                    PDFToPPTX(srcFile, nStartIndex, nEndIndex, desFile);
                }
                else if (cmd_type == "PDFToEPub")
                {
                    PDFToEPub(srcFile, nStartIndex, nEndIndex, desFile);
                }
                else if (cmd_type == "PDFToHtml")
                {
                    PDFToHtml(srcFile, nStartIndex, nEndIndex, desFile);
                }
                else if (cmd_type == "DocxToPDF")
                {
                    DocxToPDF(srcFile, desFile);
                }
                else if (cmd_type == "PPTXToPDF")
                {
                    PPTXToPDF(srcFile, desFile);
                }
                else if (cmd_type == "XLSXToPDF")
                {
                    XLSXToPDF(srcFile, desFile);
                }
                else if (cmd_type == "RemoveWaterMark")
                {
                    RemoveMaskFromPDFDocument(srcFile, desFile);
                }
                else if (cmd_type == "EPubToPDF")
                {
                    EPubToPDF(srcFile, desFile, nStartIndex, nEndIndex);
                }
                else if (cmd_type == "PDFToXPS" || cmd_type == "XPSToPDF")
                {
                    var convertToXps = cmd_type == "PDFToXPS";
                    Boolean? preserveTransparentText = null;
                    // Only PDFToXPS accepts a sixth argument, parsed by Boolean.TryParse, e.g.
                    // "true" or "False". Any other command here with more than five arguments
                    // throws.
                    if (convertToXps && args.Length == 6)
                    {
                        var preserveArgument = args[5];
                        if (!Boolean.TryParse(preserveArgument, out var parsedPreserveArgument))
                        {
                            throw new ArgumentException("Invalid preserve transparent text option.");
                        }
                        preserveTransparentText = parsedPreserveArgument;
                    }
                    else if (args.Length > 5)
                    {
                        throw new ArgumentException("Unexpected conversion option.");
                    }

                    ConvertXpsDocument(
                        srcFile, desFile, convertToXps,
                        nStartIndex, nEndIndex, preserveTransparentText);
                }
                else
                {
                    Console.WriteLine("Unknown command");
                    return -1;
                }
                return 0;
            }
            catch (Exception exception)
            {
                // Every exception, including argument errors thrown above, ends as a printed
                // message and exit code -1.
                Console.WriteLine("Error: " + exception.Message);
                return -1;
            }
        }
    }
}
